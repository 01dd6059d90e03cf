// Stand-in for Silverlight's System.Windows.MessageBox: prints the box on the console; an OK/Cancel
// box reads the answer as one line from standard input.
using System;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    public static class MessageBox
    {
        private static readonly object sync = new object();

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            lock (sync)
            {
                Console.WriteLine("[message] " + caption);
                Console.WriteLine("[message] " + messageBoxText);
                if (button == MessageBoxButton.OK)
                {
                    Console.WriteLine("[message] OK");
                    return MessageBoxResult.OK;
                }
                Console.WriteLine("[message] OK or Cancel?");
                var line = Console.In.ReadLine();
                var answer = line != null && IsYes(line.Trim().ToLowerInvariant())
                    ? MessageBoxResult.OK : MessageBoxResult.Cancel;
                Console.WriteLine("[message] " + answer);
                return answer;
            }
        }

        private static bool IsYes(string answer)
        {
            return answer == "ok" || answer == "o" || answer == "y" || answer == "yes";
        }
    }
}
