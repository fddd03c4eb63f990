// Stand-in for the Crestron SDK's device driver API (Crestron.DeviceDrivers.API): the collection, event
// arguments and capability interfaces through which the host sees a driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.API.Capabilities.Events;
using Crestron.DeviceDrivers.API.Collections;

namespace Crestron.DeviceDrivers.API.Collections
{
    /// <summary>A read-only copy of the items it is made from.</summary>
    public class ImmutableArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        internal ImmutableArray(IEnumerable<T> items)
        {
            _items = items.ToArray();
        }

        public static ImmutableArray<T> Empty { get; } = new ImmutableArray<T>(new T[0]);

        public int Count => _items.Length;

        public int Length => _items.Length;

        public bool Contains(T item) => Array.IndexOf(_items, item) >= 0;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ImmutableArray
    {
        public static ImmutableArray<T> Create<T>(IEnumerable<T> items) => new ImmutableArray<T>(items);
    }
}

namespace Crestron.DeviceDrivers.API.Capabilities.Events
{
    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class CollectionChangedEventArgs<T> : EventArgs
    {
    }
}

namespace Crestron.DeviceDrivers.API.Capabilities.Errors
{
    public enum DeviceErrorCodeSeverity { Error }

    public class DeviceErrorCode
    {
        public DeviceErrorCode(string code, DeviceErrorCodeSeverity severity, string message)
        {
            Code = code;
            Severity = severity;
            Message = message;
        }

        public string Code { get; }
        public DeviceErrorCodeSeverity Severity { get; }
        public string Message { get; }
    }

    public interface IErrorIndicator
    {
        ImmutableArray<DeviceErrorCode> ErrorCodes { get; }
        event EventHandler<ValueEventArgs<ImmutableArray<DeviceErrorCode>>> ErrorCodesChanged;
    }
}

namespace Crestron.DeviceDrivers.API.Capabilities.Communications
{
    public interface IReadyIndicator
    {
        bool IsReady { get; }
        event EventHandler<ValueEventArgs<bool>> IsReadyChanged;
    }
}

namespace Crestron.DeviceDrivers.API.Capabilities.PowerManagement
{
    public enum PowerBankContainerFeatures { None }

    public interface IPowerBank
    {
        uint Number { get; }
        string Name { get; }
        bool IsOn { get; }
        event EventHandler<ValueEventArgs<bool>> IsOnChanged;
        void On();
        void Off();
    }

    public interface IPowerBankContainer
    {
        ImmutableArray<IPowerBank> GetPowerBanks();
    }
}
