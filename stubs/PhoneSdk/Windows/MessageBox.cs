// Stand-in for Silverlight's System.Windows.MessageBox: prints the box on the console; an OK/Cancel
// box reads the answer as one line from standard input. Once the host reads its actions through ReadLine,
// one thread reads standard input for both, and while a box waits the next line is its answer.
using System;
using System.Collections.Generic;
using System.Threading;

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
        private static readonly object input = new object();
        private static readonly Queue<string> lines = new Queue<string>();
        private static volatile Thread reader;
        private static bool ended;
        private static int waiting;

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
                var line = reader == null ? Console.In.ReadLine() : Take(true);
                var answer = line != null && IsYes(line.Trim().ToLowerInvariant())
                    ? MessageBoxResult.OK : MessageBoxResult.Cancel;
                Console.WriteLine("[message] " + answer);
                return answer;
            }
        }

        /// <summary>The host's next action line, one that no waiting box takes; null at the end of input.</summary>
        public static string ReadLine()
        {
            lock (input)
            {
                if (reader == null)
                {
                    reader = new Thread(Read) { IsBackground = true };
                    reader.Start();
                }
            }
            return Take(false);
        }

        private static void Read()
        {
            string line;
            do
            {
                line = Console.In.ReadLine();
                lock (input)
                {
                    if (line == null)
                        ended = true;
                    else
                        lines.Enqueue(line);
                    Monitor.PulseAll(input);
                }
            } while (line != null);
        }

        private static string Take(bool box)
        {
            lock (input)
            {
                waiting += box ? 1 : 0;
                while (lines.Count == 0 && !ended || !box && waiting > 0)
                    Monitor.Wait(input);
                waiting -= box ? 1 : 0;
                Monitor.PulseAll(input);
                return lines.Count > 0 ? lines.Dequeue() : null;
            }
        }

        private static bool IsYes(string answer)
        {
            return answer == "ok" || answer == "o" || answer == "y" || answer == "yes";
        }
    }
}
