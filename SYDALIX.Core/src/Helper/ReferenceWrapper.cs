/*
 * Holds one value of type T, starting at default(T), and guards every read and write of Value with
 * the same private lock object.
 */
namespace SYDALIX.Core.Helper
{
    public class ReferenceWrapper<T>
    {
        private T value;

        private readonly object lockObject = new object();

        public ReferenceWrapper()
        {
            this.value = default(T) ;
        }

        public T Value
        {
            get
            {
                // A get followed by a set is not locked as one step.
                lock (this.lockObject)
                {
                    return this.value;
                }
            }

            set
            {
                lock (this.lockObject)
                {
                    this.value = value;
                }
            }
        }
    }
}
