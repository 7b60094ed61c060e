// Stand-in for WCF's duplex named pipes (System.ServiceModel): Mono's WCF opens a named-pipe host
// but has no duplex session channel, so no client could ever connect. Only what EvteFen and the
// config-app stand-in call. Each endpoint is a System.IO.Pipes named pipe whose name is the
// address path with '/' made '.', e.g. net.pipe://localhost/Zalbevan/ConfigAppMessage is the pipe
// "Zalbevan.ConfigAppMessage". A call is one frame (length, then operation name and string
// arguments); every operation is one-way. The host dispatches a frame to the service instance by
// operation name with OperationContext.Current set, and a callback channel writes its frames back
// on the same connection. A frame longer than the binding's MaxReceivedMessageSize ends the
// session, as the quota faults a WCF channel.
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;

namespace System.ServiceModel
{
    public enum SessionMode
    {
        Allowed,
        Required,
        NotAllowed
    }

    public enum InstanceContextMode
    {
        PerSession,
        PerCall,
        Single
    }

    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, Inherited = false)]
    public sealed class ServiceContractAttribute : Attribute
    {
        public string Namespace { get; set; }
        public SessionMode SessionMode { get; set; }
        public Type CallbackContract { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute
    {
        public bool IsOneWay { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        public InstanceContextMode InstanceContextMode { get; set; }
    }

    /// <summary>
    /// The defaults are WCF's.
    /// </summary>
    public class NetNamedPipeBinding
    {
        public long MaxBufferPoolSize { get; set; } = 524288;
        public int MaxBufferSize { get; set; } = 65536;
        public long MaxReceivedMessageSize { get; set; } = 65536;
    }

    public sealed class OperationContext
    {
        [ThreadStatic]
        private static OperationContext current;

        private readonly PipeSession iSession;

        internal OperationContext(PipeSession session) { iSession = session; }

        public static OperationContext Current
        {
            get { return current; }
            set { current = value; }
        }

        public T GetCallbackChannel<T>()
        {
            return iSession.CreateProxy<T>();
        }
    }

    public class ServiceHost : IDisposable
    {
        private readonly Type iServiceType;
        private readonly Uri[] iBaseAddresses;
        private readonly List<Tuple<Type, NetNamedPipeBinding, string>> iEndpoints = new List<Tuple<Type, NetNamedPipeBinding, string>>();
        private readonly List<IDisposable> iOpenPipes = new List<IDisposable>();
        private object iSingleInstance;
        private volatile bool iClosing;

        public ServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
            iServiceType = serviceType;
            iBaseAddresses = baseAddresses;
        }

        /// <summary>
        /// The address may be absolute or relative to the first base address.
        /// </summary>
        public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
        {
            Uri uri = iBaseAddresses.Length > 0 ? new Uri(iBaseAddresses[0], address) : new Uri(address);
            iEndpoints.Add(Tuple.Create(implementedContract, binding, PipeSession.PipeName(uri)));
        }

        public void Open()
        {
            ServiceBehaviorAttribute behavior = iServiceType.GetCustomAttribute<ServiceBehaviorAttribute>();
            if (behavior != null && behavior.InstanceContextMode == InstanceContextMode.Single)
                iSingleInstance = Activator.CreateInstance(iServiceType, true);

            foreach (var endpoint in iEndpoints)
            {
                var listener = endpoint;
                new Thread(() => Listen(listener.Item1, listener.Item2, listener.Item3)) { IsBackground = true, Name = "ServiceHost " + listener.Item3 }.Start();
            }
        }

        /// <summary>
        /// Stops listening and drops every connected client.
        /// </summary>
        public void Close()
        {
            iClosing = true;
            lock (iOpenPipes)
            {
                foreach (IDisposable pipe in iOpenPipes)
                    pipe.Dispose();
                iOpenPipes.Clear();
            }
        }

        public void Abort()
        {
            Close();
        }

        public void Dispose()
        {
            Close();
        }

        private void Listen(Type contract, NetNamedPipeBinding binding, string pipeName)
        {
            while (!iClosing)
            {
                NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                lock (iOpenPipes)
                {
                    if (iClosing) { pipe.Dispose(); return; }
                    iOpenPipes.Add(pipe);
                }
                try
                {
                    pipe.WaitForConnection();
                }
                catch (Exception)
                {
                    return; // disposed by Close
                }

                object instance = iSingleInstance ?? Activator.CreateInstance(iServiceType, true);
                PipeSession session = new PipeSession(pipe, binding);
                new Thread(() =>
                {
                    session.Dispatch(instance, contract);
                    lock (iOpenPipes) iOpenPipes.Remove(pipe);
                    pipe.Dispose();
                }) { IsBackground = true, Name = "ServiceHost session" }.Start();
            }
        }
    }

    /// <summary>
    /// The client side of a duplex endpoint; callbacks are dispatched to callbackObject on the
    /// channel's own reader thread.
    /// </summary>
    public class DuplexChannelFactory<TChannel>
    {
        private readonly object iCallbackObject;
        private readonly NetNamedPipeBinding iBinding;
        private readonly string iRemoteAddress;

        public DuplexChannelFactory(object callbackObject, NetNamedPipeBinding binding, string remoteAddress)
        {
            iCallbackObject = callbackObject;
            iBinding = binding;
            iRemoteAddress = remoteAddress;
        }

        /// <summary>
        /// Connects at once; throws TimeoutException when no host listens within 5 s.
        /// </summary>
        public TChannel CreateChannel()
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeSession.PipeName(new Uri(iRemoteAddress)), PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(5000);

            PipeSession session = new PipeSession(pipe, iBinding);
            Type callbackContract = typeof(TChannel).GetCustomAttribute<ServiceContractAttribute>().CallbackContract;
            new Thread(() => session.Dispatch(iCallbackObject, callbackContract)) { IsBackground = true, Name = "DuplexChannel callbacks" }.Start();

            return session.CreateProxy<TChannel>();
        }
    }

    /// <summary>
    /// One connection: writes call frames for its proxies and dispatches the frames it reads.
    /// </summary>
    internal class PipeSession
    {
        private readonly PipeStream iPipe;
        private readonly NetNamedPipeBinding iBinding;
        private readonly object iWriteLock = new object();

        internal PipeSession(PipeStream pipe, NetNamedPipeBinding binding)
        {
            iPipe = pipe;
            iBinding = binding;
        }

        internal static string PipeName(Uri address)
        {
            return address.AbsolutePath.Trim('/').Replace('/', '.');
        }

        internal T CreateProxy<T>()
        {
            return (T)new ChannelProxy(typeof(T), this).GetTransparentProxy();
        }

        internal void Send(string operation, object[] args)
        {
            MemoryStream payload = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(payload);
            writer.Write(operation);
            writer.Write(args.Length);
            foreach (object arg in args)
            {
                writer.Write(arg != null);
                if (arg != null) writer.Write((string)arg);
            }
            writer.Flush();

            lock (iWriteLock)
            {
                byte[] length = BitConverter.GetBytes((int)payload.Length);
                iPipe.Write(length, 0, length.Length);
                iPipe.Write(payload.GetBuffer(), 0, (int)payload.Length);
                iPipe.Flush();
            }
        }

        /// <summary>
        /// Reads frames until the connection ends or a frame is over the size limit, and invokes
        /// each on target, one call at a time on one target, as WCF's default concurrency does.
        /// </summary>
        internal void Dispatch(object target, Type contract)
        {
            BinaryReader reader = new BinaryReader(iPipe);
            try
            {
                while (true)
                {
                    int length = reader.ReadInt32();
                    if (length < 0 || length > iBinding.MaxReceivedMessageSize)
                        return;

                    BinaryReader frame = new BinaryReader(new MemoryStream(reader.ReadBytes(length)));
                    string operation = frame.ReadString();
                    object[] args = new object[frame.ReadInt32()];
                    for (int i = 0; i < args.Length; i++)
                        args[i] = frame.ReadBoolean() ? frame.ReadString() : null;

                    MethodInfo method = contract.GetMethod(operation);
                    if (method == null || method.GetCustomAttribute<OperationContractAttribute>() == null)
                        continue;

                    lock (target)
                    {
                        OperationContext.Current = new OperationContext(this);
                        try
                        {
                            method.Invoke(target, args);
                        }
                        catch (TargetInvocationException)
                        {
                            // A one-way call has no reply to carry the fault.
                        }
                        finally
                        {
                            OperationContext.Current = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The connection ended.
            }
        }

        private class ChannelProxy : RealProxy
        {
            private readonly PipeSession iSession;

            internal ChannelProxy(Type contract, PipeSession session) : base(contract)
            {
                iSession = session;
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                try
                {
                    iSession.Send(call.MethodName, call.InArgs);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
