/*
 * Prints status lines to the console: errors in yellow with an indented label and completion in
 * green. Each then sets the color to gray rather than restoring the previous one.
 */
using System;

namespace briteza
{
    public static class ErrorMessage
    {
        public static void ShowErrorMessage(string message)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("    エラー：　　{0}", message);
            Console.ForegroundColor = ConsoleColor.Gray;
        }
        public static void ShowCMPL()
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("    完了");
            Console.ForegroundColor = ConsoleColor.Gray;
        }
    }
}
