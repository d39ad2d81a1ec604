using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Zalrazo.Utilities
{
    /// <summary>
    /// Hands a value from a later launch to the running instance. Each message is one connection
    /// carrying the value as JSON; OnRequest is raised on a background thread.
    /// </summary>
    public class NamedPipe<T> : IDisposable
    {
        public enum NameTypes
        {
            PipeType1
        }

        public event Action<T> OnRequest;

        private readonly string _pipeName;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private NamedPipeServerStream _server;

        public NamedPipe(NameTypes name)
        {
            _pipeName = GetPipeName(name);
        }

        // Per user and per app: the app's mutex name, the pipe type and the user name.
        private static string GetPipeName(NameTypes name)
        {
            return "PSE3BC52CA7296446DAA25CC27F26E0BE1C_" + name + "_" + Environment.UserName;
        }

        public void Start()
        {
            // Its own thread, so the server listens at once even when the thread pool is busy.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    while (!_cts.IsCancellationRequested)
                    {
                        string json;
                        using (var server = _server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            // A Dispose made before this server existed did not close it, and Mono ignores the token.
                            _cts.Token.ThrowIfCancellationRequested();
                            await server.WaitForConnectionAsync(_cts.Token);
                            using (var reader = new StreamReader(server))
                            {
                                json = reader.ReadToEnd();
                            }
                        }

                        // Raised once the server is closed: under Mono a Send made while the
                        // server is still open would go to it and be lost.
                        try
                        {
                            OnRequest?.Invoke(JsonConvert.DeserializeObject<T>(json));
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.Error(ex, "Exception at Start() of NamedPipe.cs in Utilities while handling a request.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Dispose ends the wait; any other failure stops the listening too.
                    if (!_cts.IsCancellationRequested)
                        Log.Instance.Error(ex, "Exception at Start() of NamedPipe.cs in Utilities. Pipe name = " + _pipeName);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Waits one second at most for a listening instance; when there is none, it logs and returns.
        /// </summary>
        public static void Send(NameTypes name, T value)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", GetPipeName(name), PipeDirection.Out))
                {
                    client.Connect(1000);
                    using (var writer = new StreamWriter(client))
                    {
                        writer.Write(JsonConvert.SerializeObject(value));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at Send() of NamedPipe.cs in Utilities. Nothing received the value.");
            }
        }

        public void Dispose()
        {
            // Mono does not end a pending wait on cancellation alone, so the server is closed too.
            _cts.Cancel();
            _server?.Dispose();
        }
    }
}
