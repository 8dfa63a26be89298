/*
 * Wraps several exceptions in one: constructors keep the collection and pass its first element to
 * the base class as InnerException, and Exceptions falls back to an empty array when no collection
 * was given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Task_Lib
{
    /// <summary>
    /// Represents an <see cref="T:System.Exception"/> that is a wrapper for a collection of <see cref="T:System.Exception"/> instances.
    /// </summary>
    [Serializable()]
    public class AggregateException : Exception
    {
        private readonly IEnumerable<Exception> exceptions;

        public AggregateException()
            : base()
        {
        }

        public AggregateException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// A null inner still gives a one-element array holding null, so Exceptions then yields one
        /// null item while InnerException is null.
        /// </summary>
        public AggregateException(String message, Exception inner)
            : this(message, new[] { inner })
        {
        }

        public AggregateException(IEnumerable<Exception> exceptions)
            : this("", exceptions)
        {
        }

        public AggregateException(String message, IEnumerable<Exception> exceptions)
            : base(message, Maybe_First(exceptions))
        {
            this.exceptions = exceptions;
        }

        /// <summary>
        /// Reads at most one element and disposes the enumerator; a null or empty collection gives
        /// a null inner exception.
        /// </summary>
        private static Exception Maybe_First(IEnumerable<Exception> exceptions) 
            { if (exceptions == null) return null; using (var enumerator = exceptions.GetEnumerator()) { if (enumerator.MoveNext()) return enumerator.Current; else return null; } }

        /// <summary>
        /// All <see cref="T:System.Exception"/> instances which caused the current exception.
        /// </summary>
        public IEnumerable<Exception> Exceptions {
            get
            {
                // The field stays null for constructors that take no collection, so this fallback
                // spares callers a null check.
                return exceptions ?? new Exception[] {};
            }
        }


        protected AggregateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
