/*
 * Common core of an RPC endpoint: it issues outgoing calls from generated proxies and executes
 * incoming calls against registered callee objects. Interfaces holds definitions filled lazily
 * through ResolveProxyInterface, while callees maps IDs to local targets. An outgoing call looks
 * up its IDs by name and signature, sends a CallMessage on the first connection and waits for the
 * matching ResultMessage. Failures on either side are reported through OnError. For outgoing
 * calls, a failure becomes the return type's default value rather than an exception.
 */
using Daldevel.Rpc.Enums;
using Daldevel.Rpc.Messages;
using Daldevel.Rpc.Misc;
using Daldevel.Rpc.Proxy;
using Daldevel.Rpc.Serialization;
using Daldevel.Rpc.Structures;
using Daldevel.Rpc.Transport;
using Daldevel.Rpc.Utils;
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Daldevel.Rpc.Rpc
{
    public abstract class Peer : IProxyCallbackHandler, ICalleeManager
    {
        public delegate void ConnectionEventHandler(Peer peer);
        public delegate void ErrorEventHandler(Peer peer, string message);

        public event ErrorEventHandler OnError;

        private readonly CalleeCollection callees = new CalleeCollection();
        /// <summary>
        /// Duplex allows proxies. Server switches to Simplex when several clients may connect, and
        /// in that mode InstanciateProxy throws.
        /// </summary>
        internal ConnectionMode ConnectionMode { get; set; } = ConnectionMode.Duplex;
        internal InterfaceCollection Interfaces { get; private set; } = new InterfaceCollection();


        private IArgumentSerializer ArgumentSerializer { get; }

        protected Peer(IArgumentSerializer argumentSerializer)
        {
            ArgumentSerializer = argumentSerializer;
        }

        /// <summary>
        /// For an interface type, a proxy class named after the interface plus Impl is taken from
        /// an already loaded generated assembly or compiled on demand. For any other type, the type
        /// itself is constructed with this peer as its only argument. Either way the interface is
        /// resolved first, so calls made through the proxy find their IDs.
        /// </summary>
        public T InstanciateProxy<T>()
        {
            if (ConnectionMode != ConnectionMode.Duplex)
            {
                throw new InvalidOperationException();
            }

            var type = typeof(T);

            if (type.IsInterface)
            {
                // Locate the previously generated proxy assembly
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Contains(ProxyGenerator.GeneratedAssemblyName) && a.GetType(type.FullName + "Impl") != null);
                if (asm == null)
                {
                    // If it's not found, instantiate it at runtime
                    var generator = new ProxyGenerator();
                    asm = generator.GetProxyAssembly(type);

                    if (asm == null)
                    {
                        // Compilation error
                        Console.WriteLine(generator.LastError);
                        // A compilation failure is written to the console and yields default
                        // instead of throwing.
                        return default;
                    }
                }

                // Instanciate the previously generated class.
                var generatedType = asm.GetType(type.FullName + "Impl");

                ResolveInterface(generatedType); //Resolve all method IDs on remote endpoint for proper handling later on

                // Yields null if no constructor takes the peer's runtime type as its single
                // parameter.
                return (T)generatedType.GetConstructor(new[] { GetType() })?.Invoke(new object[] { this });
            }
            ResolveInterface(type);

            return (T)Activator.CreateInstance(typeof(T),
                BindingFlags.Instance |                                // Call the default constructor
                BindingFlags.Public |                                  // Allow calls from different assemblies
                BindingFlags.NonPublic,                                // Allow calls from the same (generated) assembly
                null,                                                  // No binder
                new object[] { this },                                    // Pass the handler
                null);                                                 // No culture
        }

        /// <summary>
        /// Resolves the object's type with implemented set, then files the object under the
        /// resolved interface's ID so incoming calls with that ID reach it. A second object for the
        /// same interface replaces the first.
        /// </summary>
        public void RegisterCallee(object callee)
        {
            var targetInterface = GetProxyInterface(callee.GetType(), true);

            callees.Set(targetInterface, callee);
        }

        public abstract void Close();

        object IProxyCallbackHandler.HandleProxyCallback(string interfaceName, string procedureName, object[] parameters, MethodBase methodBase)
        {
            var methodInfo = methodBase as MethodInfo;

            // Outgoing calls use the first connection returned by GetConnections.
            var connection = GetConnections().FirstOrDefault();

            if (connection == null)
            {
                HandleError($"Procedure {interfaceName}.{procedureName} could not be executed because the connection is either not opened yet or has been closed");
                return methodInfo.ReturnType.GetDefault();
            }


            bool found = Interfaces.TryGetProcedureIDs(interfaceName, procedureName, methodInfo, out ushort targetInterfaceID, out ushort targetProcedureID);

            if (!found)
            {
                HandleError($"Procedure {interfaceName}.{procedureName} could not be found");
                return methodInfo.ReturnType.GetDefault();
            }


            CallMessage messageCall = new CallMessage(targetInterfaceID, targetProcedureID, ArgumentSerializer.SerializeCallIn(methodInfo, parameters));

            // The interceptor is registered before sending, keyed by the call's CallID, so the
            // reply can be matched however soon it arrives.
            BaseConnection.MessageInterceptor<ResultMessage> resultInterceptor = connection.InterceptResultMessage(messageCall.CallID);

            connection.Send(messageCall);

            if (resultInterceptor == null || resultInterceptor.Result == null)
            {
                HandleError($"Procedure {interfaceName}.{procedureName} was cancelled");
                return methodInfo.ReturnType.GetDefault();
            }

            // Wait returns false when no result arrives within the timeout, and the caller then
            // gets the default value rather than an exception.
            if (!resultInterceptor.Wait(1000000))
            {
                HandleError($"Procedure {interfaceName}.{procedureName} did not return properly");
                return methodInfo.ReturnType.GetDefault();
            }

            if (resultInterceptor.Result.Flags.HasFlag(HeaderFlags.Failure))
            {

                // Failure results carry the Error code in the low eight bits of their flags, which
                // the mask extracts for the message.
                HandleError($"Procedure {interfaceName}.{procedureName} received an error \"{(Error)(((ushort)resultInterceptor.Result.Flags) & 0xFF)}\" from remote peer");
                return methodInfo.ReturnType.GetDefault();
            }

            // The method and the result's output are passed to deserialization together with the
            // caller's parameter array.
            return ArgumentSerializer.DeserializeCallOut(methodInfo, resultInterceptor.Result.Output, parameters);
        }

        internal abstract BaseConnection[] GetConnections();
        internal abstract Interface ResolveProxyInterface(Type type, bool implemented);

        /// <summary>
        /// Runs detached as async void: the reply is sent only after the target method finishes on
        /// a worker thread. Unknown IDs and thrown exceptions also produce a ResultMessage carrying
        /// the same call, interface and procedure IDs.
        /// </summary>
        internal async void HandleCallMessage(BaseConnection connection, CallMessage message)
        {

            Procedure procedure;
            TargetedInterface targetedInterface;
            object[] parameters;

            ResultMessage response = null;
            // These two checks pick the error reply. TryGetProcedure below then fails for the same
            // IDs, so that reply stays in place.
            if (!callees.HasInterface(message.InterfaceID))
            {
                response = new ResultMessage(message.CallID, message.InterfaceID, message.ProcedureID, Error.UnknownInterface);
            }
            else if (!callees.HasProcedure(message.InterfaceID, message.ProcedureID))
            {
                response = new ResultMessage(message.CallID, message.InterfaceID, message.ProcedureID, Error.UnknownMethod);
            }
            if (callees.TryGetProcedure(message.InterfaceID, message.ProcedureID, out targetedInterface, out procedure))
            {

                try
                {
                    parameters = new object[procedure.MethodInfo.GetParameters().Length];

                    ArgumentSerializer.DeserializeCallIn(procedure.MethodInfo, message.Input, parameters);

                    // Invoking through Task.Run lets this handler return to its caller at the
                    // await while the callee runs on the thread pool.
                    var returnValue = await Task.Run(() =>
                    {
                        return procedure.MethodInfo.Invoke(targetedInterface.Target, parameters);
                    });

                    var result = ArgumentSerializer.SerializeCallOut(procedure.MethodInfo, returnValue, parameters);

                    response = new ResultMessage(message.CallID, message.InterfaceID, message.ProcedureID, result);
                }
                catch (Exception ex)
                {
                    StringBuilder errorStrBuilder = new StringBuilder();
                    errorStrBuilder.AppendLine($"Message: {ex.Message}\nStack: {ex.StackTrace}");

                    for (Exception innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
                    {
                        errorStrBuilder.AppendLine("========== INNER EXCEPTION ==========");
                        errorStrBuilder.AppendLine($"Message: {innerException.Message}\nStack: {innerException.StackTrace}");
                    }

                    HandleError(errorStrBuilder.ToString());
                    response = new ResultMessage(message.CallID, message.InterfaceID, message.ProcedureID, Error.Exception);
                }
            }

            if (response == null)
            {
                response = new ResultMessage(message.CallID, message.InterfaceID, message.ProcedureID, Error.None);
            }

            connection.Send(response);
        }

        protected void HandleError(string message)
        {
            OnError?.Invoke(this, message);
        }

        /// <summary>
        /// A definition already known by name is reused. Otherwise the subclass resolves the type,
        /// and a fresh local definition is built from the type and filled from that response. It is
        /// stored with Set under the ID it then carries, not one assigned by Add. A null resolution
        /// returns null without storing anything.
        /// </summary>
        private Interface GetProxyInterface(Type type, bool implemented)
        {
            if (Interfaces.TryGetInterface(Interface.GetInterfaceName(type), out Interface targetInterface))
            {
                return targetInterface;
            }

            var resolvedInterface = ResolveProxyInterface(type, implemented);

            if (resolvedInterface == null)
            {
                return null;
            }

            targetInterface = Interface.CreateDefinition(type);
            targetInterface.LoadFromResponse(resolvedInterface);
            Interfaces.Set(targetInterface);
            return targetInterface;
        }

        private void ResolveInterface(Type type)
        {
            GetProxyInterface(type, false);
        }
    }
}
