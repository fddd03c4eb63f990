// Stand-in for the Crestron SDK's driver framework (Crestron.RAD.Common) that the processor provides: it loads
// the driver's data, logs, and joins a driver to its transport and protocol.
using System;
using System.IO;
using System.Linq;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace Crestron.RAD.Common.BasicDriver
{
    public class BaseRootObject
    {
        public CrestronSerialDeviceApi CrestronSerialDeviceApi { get; set; }
    }

    public class CrestronSerialDeviceApi
    {
        public GeneralInformation GeneralInformation { get; set; }
    }

    public class GeneralInformation
    {
        public Guid Guid { get; set; }
        public string DriverVersion { get; set; }
    }

    public class ValidatedRxData
    {
        public ValidatedRxData(string data)
        {
            Data = data;
        }

        public string Data { get; }
    }

    public abstract class ABasicDriver : IDisposable
    {
        /// <summary>Loads DriverData from the JSON file embedded in the driver's own assembly.</summary>
        protected ABasicDriver()
        {
            var driverType = GetType();
            while (driverType.BaseType != typeof(ABasicDriver))
                driverType = driverType.BaseType;
            var assembly = driverType.Assembly;
            var name = assembly.GetManifestResourceNames().First(n => n.EndsWith(".json"));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                DriverData = JsonConvert.DeserializeObject<BaseRootObject>(reader.ReadToEnd());
        }

        public BaseRootObject DriverData { get; }
        public byte Id { get; }
        public bool Connected { get; protected set; }
        public bool EnableLogging { get; set; }
        public bool EnableRxDebug { get; set; }
        public bool EnableTxDebug { get; set; }

        protected bool InternalEnableLogging => EnableLogging;
        protected Action<string> InternalCustomLogger { get; }
        protected bool InternalEnableStackTrace { get; }
        protected ATransportDriver ConnectionTransport { get; set; }
        protected ABaseDriverProtocol DeviceProtocol { get; set; }

        public void Connect() => ConnectionTransport.Start();

        public void Disconnect() => ConnectionTransport.Stop();

        public void SetUserAttribute(string attributeId, string attributeValue) => DeviceProtocol.SetUserAttribute(attributeId, attributeValue);

        public void SetUserAttribute(string attributeId, ushort attributeValue) => DeviceProtocol.SetUserAttribute(attributeId, attributeValue);

        public virtual void Dispose() => DeviceProtocol?.Dispose();

        protected void Log(string message)
        {
            if (EnableLogging)
                Console.WriteLine(message);
        }
    }

    public abstract class ABaseDriverProtocol : IDisposable
    {
        /// <summary>Keeps the transport and takes its received data and connection changes.</summary>
        protected ABaseDriverProtocol(ISerialTransport transport, byte id)
        {
            Transport = transport;
            Transport.DataHandler += DataHandler;
            Transport.ConnectionChanged += ConnectionChangedEvent;
        }

        protected ISerialTransport Transport { get; }
        public BaseRootObject DriverData { get; protected set; }
        public bool IsConnected { get; protected set; }
        public bool EnableLogging { get; set; }
        public Action<string> CustomLogger { get; set; }
        public bool EnableStackTrace { get; set; }

        public virtual void DataHandler(string rx) => ChooseDeconstructMethod(new ValidatedRxData(rx));

        protected virtual void ConnectionChangedEvent(bool connection) => IsConnected = connection;

        protected virtual void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
        }

        public virtual void SetUserAttribute(string attributeId, string attributeValue)
        {
        }

        public virtual void SetUserAttribute(string attributeId, ushort attributeValue)
        {
        }

        /// <summary>Stops taking the transport's data and connection changes.</summary>
        public virtual void Dispose()
        {
            Transport.DataHandler -= DataHandler;
            Transport.ConnectionChanged -= ConnectionChangedEvent;
        }

        protected void Log(string message)
        {
            if (EnableLogging)
                (CustomLogger ?? Console.WriteLine)(message);
        }
    }
}

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport
    {
        Action<string> DataHandler { get; set; }
        Action<bool> ConnectionChanged { get; set; }
        void SendMethod(string message, object[] paramaters);
    }

    public abstract class ATransportDriver : ISerialTransport
    {
        public Action<string> DataHandler { get; set; }
        public Action<bool> ConnectionChanged { get; set; }
        public bool IsConnected { get; set; }
        public bool EnableLogging { get; set; }
        public bool EnableRxDebug { get; set; }
        public bool EnableTxDebug { get; set; }

        public abstract void SendMethod(string message, object[] paramaters);

        public abstract void Start();

        public abstract void Stop();

        protected void Log(string message)
        {
            if (EnableLogging)
                Console.WriteLine(message);
        }
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface ITcp
    {
        void Initialize(IPAddress ipAddress, int port);
    }

    public interface ISerial
    {
    }
}
