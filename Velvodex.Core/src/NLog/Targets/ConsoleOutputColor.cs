/*
 * Lists console colors for log output, each with the same numeric value as its System.ConsoleColor
 * counterpart, so the two convert by a plain cast.
 */
using System;

namespace NLog.Targets
{
    public enum ConsoleOutputColor
    {
        Black = ConsoleColor.Black,

        DarkBlue = ConsoleColor.DarkBlue,

        DarkGreen = ConsoleColor.DarkGreen,

        DarkCyan = ConsoleColor.DarkCyan,

        DarkRed = ConsoleColor.DarkRed,

        DarkMagenta = ConsoleColor.DarkMagenta,

        DarkYellow = ConsoleColor.DarkYellow,

        Gray = ConsoleColor.Gray,

        DarkGray = ConsoleColor.DarkGray,

        Blue = ConsoleColor.Blue,

        Green = ConsoleColor.Green,

        Cyan = ConsoleColor.Cyan,

        Red = ConsoleColor.Red,

        Magenta = ConsoleColor.Magenta,

        Yellow = ConsoleColor.Yellow,

        White = ConsoleColor.White,

        /// <summary>
        /// Set to 16, one past White (15), the largest ConsoleColor value, so it never collides
        /// with a real color.
        /// </summary>
        NoChange = 16,
    }
}
