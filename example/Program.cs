// The start: `dotnet run --project example -- [save name]` in a game folder. Starts the host,
// then reads one command a line from standard input (see Session for the commands).
using System;
using System.IO;

namespace Example;

public static class Program
{
    public static void Main(string[] args)
    {
        var session = new Session(Directory.GetCurrentDirectory(), args.Length > 0 ? args[0] : "save1", Console.WriteLine);
        string line;
        while ((line = Console.ReadLine()) != null && session.Execute(line)) { }
    }
}
