/*
 * Carries messages over one stream for either peer. A background thread reads each message, offers
 * it to the registered interceptors, and raises OnMessage for requests. An interceptor completes a
 * waiting task when its type and filter match. Send frames a whole message and writes it under a
 * lock. I/O failures and the end of the read loop all lead to Stop, which wakes every waiter with
 * null, disposes the stream and raises OnStop once.
 */
using Daldevel.Rpc.Enums;
using Daldevel.Rpc.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Daldevel.Rpc.Transport
{
    internal abstract class BaseConnection
    {
        public class MessageInterceptor<T> where T : Message
        {
            /// <summary>
            /// Continuations run asynchronously, so completing a waiter does not run its code on
            /// the reader thread inside the interceptor lock.
            /// </summary>
            private readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly Func<T, bool> filter;

            internal MessageInterceptor(Func<T, bool> filter)
            {
                this.filter = filter;
            }

            // Waits for the message; null when the connection closed first
            public T Result => source.Task.Result;

            public bool Wait(int milliseconds)
            {
                // True only when a message arrives within the limit; a stop delivers null and
                // gives false.
                return source.Task.Wait(milliseconds) && source.Task.Result != null;
            }

            internal bool TryTake(Message message)
            {
                // Returning true removes the interceptor. A null stop signal always completes it,
                // while a message must be a T and pass the filter. A second match returns false
                // because the task is already complete.
                return message == null ? source.TrySetResult(null) : message is T result && filter(result) && source.TrySetResult(result);
            }
        }

        /// <summary>
        /// Milliseconds a peer waits for the handshake; the TLS listener reuses it.
        /// </summary>
        internal const int HandshakeTimeout = 5000;

        public event Action<Message> OnMessage;
        public event Action<BaseConnection> OnStop;

        public bool IsStopped { get; private set; }

        private readonly Stream stream;
        private readonly BinaryReader reader;
        private readonly List<Func<Message, bool>> interceptors = new List<Func<Message, bool>>();
        private readonly MessageInterceptor<HandshakeMessage> handshake;

        protected BaseConnection(Stream stream)
        {
            this.stream = stream;
            reader = new BinaryReader(stream);
            // Accepts any handshake. It is set up here, before Start, so a handshake that arrives
            // at once is still caught.
            handshake = Intercept<HandshakeMessage>(message => true);
        }

        public void Start()
        {
            // A background thread, so an open connection does not keep the process alive.
            new Thread(ReadMessages) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            lock (interceptors)
            {
                // Makes Stop run only once; the read loop's own call after the stream closes
                // returns here.
                if (IsStopped)
                {
                    return;
                }
                IsStopped = true;
                // Null wakes every waiter so no Result or Wait blocks on a dead connection.
                interceptors.ForEach(intercept => intercept(null));
                interceptors.Clear();
            }

            // Disposing the stream makes a pending read fail, which ends the reader thread.
            stream.Dispose();
            OnStop?.Invoke(this);
        }

        public void Send(Message message)
        {
            // Building the whole message first lets it go out in one locked write, so concurrent
            // senders never interleave bytes.
            var buffer = new MemoryStream();
            message.Write(new BinaryWriter(buffer));

            try
            {
                lock (stream)
                {
                    // GetBuffer can be longer than the data, so Length bounds the write.
                    stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
                    stream.Flush();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // Send does not throw on a closed stream; callers check IsStopped instead.
                Stop();
            }
        }

        public bool DoServerHandshake()
        {
            // Waits for the client's handshake, then answers with one marked as a response.
            if (!handshake.Wait(HandshakeTimeout))
            {
                Stop();
                return false;
            }

            Send(new HandshakeMessage { Flags = HeaderFlags.Response });
            // False if the reply could not be sent, since Send stops on failure.
            return !IsStopped;
        }

        public bool DoClientHandshake()
        {
            Send(new HandshakeMessage());

            // Requiring the Response flag tells the server's reply apart from a plain handshake.
            if (!handshake.Wait(HandshakeTimeout) || !handshake.Result.Flags.HasFlag(HeaderFlags.Response))
            {
                Stop();
                return false;
            }
            return true;
        }

        public MessageInterceptor<ResultMessage> InterceptResultMessage(uint callID)
        {
            // Waits for the result that carries this call's ID.
            return Intercept<ResultMessage>(message => message.CallID == callID);
        }

        // Null when the connection is stopped
        public MessageInterceptor<T> Intercept<T>(Func<T, bool> filter) where T : Message
        {
            var interceptor = new MessageInterceptor<T>(filter);

            lock (interceptors)
            {
                // Checked under the lock so an interceptor is never added after Stop has woken and
                // cleared the list.
                if (IsStopped)
                {
                    return null;
                }
                interceptors.Add(interceptor.TryTake);
            }
            return interceptor;
        }

        private void ReadMessages()
        {
            try
            {
                while (true)
                {
                    var message = Message.Read(reader);

                    lock (interceptors)
                    {
                        // Every interceptor that takes the message is removed, and more than one
                        // may match.
                        interceptors.RemoveAll(intercept => intercept(message));
                    }

                    // Replies, results and handshakes are taken here and never handed on
                    if (message.Type != MessageType.Result && message.Type != MessageType.Handshake && !message.Flags.HasFlag(HeaderFlags.Response))
                    {
                        // Handlers run on the reader thread, so the next message is not read until
                        // they return.
                        OnMessage?.Invoke(message);
                    }
                }
            }
            catch (Exception)
            {
                // Closed, or not this protocol
            }

            // Reached after any read failure, so a closed or broken stream always stops the
            // connection.
            Stop();
        }
    }
}
