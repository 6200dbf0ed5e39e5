 /// <summary>
 /// Runs a Mac standalone player build program from the arguments, then disposes it.
 /// </summary>
 public class Program
 {
    internal static void Main(string[] args)
    {
        using(var p = new MacStandalonePlayerBuildProgram(args))

            p.RunBuildProgram();
    }
 }
