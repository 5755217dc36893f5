/*
 * Unwraps exceptions for reporting. Null stays null, and a non-aggregate comes back unchanged. An
 * aggregate is flattened, and a single remaining inner exception is itself normalized.
 */
using System;

namespace System {
    public static class MessagingExceptionExtensions {
        public static Exception Normalize (this Exception ex)
        {
            if (ex == null)
                return null;
            
            var aggregate = ex as AggregateException;
            if (aggregate == null)
                return ex;

            // Flatten merges nested aggregates. An aggregate holding an aggregate that holds one
            // exception therefore yields that one exception, not a wrapper.
            aggregate = aggregate.Flatten ();
            if (aggregate.InnerExceptions != null && aggregate.InnerExceptions.Count == 1)
                return aggregate.InnerExceptions [0].Normalize ();

            return aggregate;
        }
    }
}
