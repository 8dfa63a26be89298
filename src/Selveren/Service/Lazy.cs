using System;

//Thread-safe
namespace Selveren.Service
{
    public sealed class Lazy<T>
    {
        private T value;
        private readonly Func<T> m_producer;
        private bool m_fresh;
        public bool Fresh { get => m_fresh; set => m_fresh = value; }
        public Func<T> Getter => m_producer;

        //The lazy T acts like a pure value, just Force() once.
        public Lazy(T value)
        {
            this.value = value;
            m_producer = () => value;
            Fresh = true;
        }
        //The lazy T acts like a function that is applied at most once.
        public Lazy(Func<T> producer)
        {
            this.m_producer = producer;
        }
        //if Fresh: Value = value
        public T Value
        {
            get
            {
                lock (m_producer)
                    if (Fresh)
                        return value;
                    else
                        return Force();
            }
        }
        public T Force()
        {
            value = m_producer();
            Fresh = true;
            return value;
        }
        //Lets you say '(Lazy t = value)' instead of '(Lazy t = new Lazy(value))':
        public static implicit operator Lazy<T>(T value) => new Lazy<T>(value);
        public static implicit operator T(Lazy<T> lazy) => lazy.Value;
        //Lets you say '(Lazy t = f)' instead of '(Lazy t = new Lazy f)'
        public static implicit operator Lazy<T>(Func<T> f) => new Lazy<T>(f);
    }
}
