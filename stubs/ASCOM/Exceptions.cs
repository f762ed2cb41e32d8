// Stand-in for the ASCOM Platform (driver exceptions): only the members this project calls.
using System;

namespace ASCOM
{
    /// <summary>
    /// Sets no ASCOM error number here. The platform's DriverException and its subclasses each
    /// carry one, which COM clients see as the HResult.
    /// </summary>
    public class DriverException : Exception
    {
        public DriverException(string message) : base(message)
        {
        }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message)
        {
        }
    }

    public class InvalidOperationException : DriverException
    {
        public InvalidOperationException(string message) : base(message)
        {
        }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string message) : base(message)
        {
        }

        public InvalidValueException(string propertyOrMethod, string value, string range)
            : base($"{propertyOrMethod} - '{value}' is an invalid value. The valid range is: {range}.")
        {
        }
    }

    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException(string message) : base(message)
        {
        }

        public PropertyNotImplementedException(string property, bool accessorSet)
            : base($"Property {(accessorSet ? "write" : "read")} {property} is not implemented in this driver.")
        {
        }
    }

    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method) : base($"Method {method} is not implemented in this driver.")
        {
        }
    }

    public class ActionNotImplementedException : DriverException
    {
        public ActionNotImplementedException(string message) : base(message)
        {
        }
    }
}
