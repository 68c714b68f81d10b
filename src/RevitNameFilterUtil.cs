/*
 * Replaces every backslash, colon, brace, square bracket, pipe, semicolon, angle bracket, question
 * mark, backtick or tilde in a name with an underscore.
 */
using System.Text.RegularExpressions;

namespace ZenteVel.RevitPlugin
{
    internal class RevitNameFilterUtil
    {
        public static string GetRevitFriendlyName(string name)
        {
            return Regex.Replace(name, @"[\\\:{}[\]\|\;<>?`~]", "_");
        }
    }
}
