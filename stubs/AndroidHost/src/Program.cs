// Stand-in for the Android device: starts the app, prints its screen and takes the user's typed commands, one a line,
// until quit or the end of the input.
using System;

namespace AndroidHost
{
    static class Program
    {
        static void Main()
        {
            using (Screen l_scrScreen = Screen.Start())
            {
                Console.WriteLine(Screen.Help);
                Console.WriteLine(l_scrScreen.Render());
                string l_strLine;
                while ((l_strLine = Console.ReadLine()) != null)
                {
                    if (Console.IsInputRedirected)
                    {
                        Console.WriteLine("> " + l_strLine);
                    }
                    if (!l_scrScreen.Execute(l_strLine))
                    {
                        break;
                    }
                    Console.WriteLine(l_scrScreen.Render());
                }
            }
        }
    }
}
