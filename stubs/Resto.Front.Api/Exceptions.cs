// Stands in for the front's plugin SDK (written from the plugin's calls): the exceptions the front
// and a payment system throw.
using System;

namespace Resto.Front.Api.Exceptions
{
    // Thrown by a payment system to refuse a payment action; the front shows the message.
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message)
            : base(message)
        {
        }

        public PaymentActionFailedException(string message, bool canRetry)
            : base(message)
        {
            CanRetry = canRetry;
        }

        public bool CanRetry { get; }
    }

    // The entity changed since the copy that an operation was given was read.
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message)
            : base(message)
        {
        }
    }

    // The entity is being edited elsewhere.
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message)
            : base(message)
        {
        }
    }
}
