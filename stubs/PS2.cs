// Stand-in for the game, PS2.exe: it only says in which folder it was started.
class PS2
{
    static void Main()
    {
        System.Console.WriteLine("PS2 running in " + System.Environment.CurrentDirectory);
    }
}
