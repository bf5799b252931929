// Stand-in for Microsoft.Shell's SingleInstance, which no registry serves. The first launch holds a
// named lock and listens on a named pipe; a later launch sends its arguments over the pipe and ends,
// and the first hands them to SignalExternalCommandLineArgs on its window's thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;
        private static NamedPipeServerStream channel;
        private static string channelName;
        private static readonly object channelLock = new object();

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string name = uniqueName + Environment.UserName;
            channelName = name.Replace('\\', '_');
            bool first;
            singleInstanceMutex = new Mutex(true, name, out first);
            if (first)
            {
                listen();
                return true;
            }
            // Later launches reach the first one over a named pipe here, whereas Microsoft.Shell's
            // SingleInstance passes them over an IPC remoting channel.
            using (var client = new NamedPipeClientStream(".", channelName, PipeDirection.Out))
            {
                client.Connect(5000);
                using (var writer = new StreamWriter(client))
                    foreach (string arg in Environment.GetCommandLineArgs().Skip(1))
                        writer.WriteLine(arg);
            }
            return false;
        }

        public static void Cleanup()
        {
            lock (channelLock)
            {
                if (channel != null) channel.Dispose();
                channel = null;
            }
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.ReleaseMutex();
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static void listen()
        {
            channel = new NamedPipeServerStream(channelName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            channel.BeginWaitForConnection(received, channel);
        }

        private static void received(IAsyncResult result)
        {
            var server = (NamedPipeServerStream)result.AsyncState;
            var args = new List<string>();
            try
            {
                server.EndWaitForConnection(result);
                using (var reader = new StreamReader(server))
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                        args.Add(line);
                Application app = Application.Current;
                if (app != null)
                    app.Dispatcher.BeginInvoke((Action)(() => ((TApplication)app).SignalExternalCommandLineArgs(args)));
            }
            catch (Exception e) when (e is ObjectDisposedException || e is IOException)
            {
                // Cleanup closed the channel, or the later launch went away.
            }
            server.Dispose();
            lock (channelLock)
                if (channel == server) listen();
        }
    }
}
