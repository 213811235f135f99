/*
 * Supplies a file's bytes either as a fixed array or, in the lambda subclass, by calling a
 * function whenever actBytes is read.
 */
using System;

namespace garmeTo
{
    public class ClassProvideFile
    {
        public virtual byte[] actBytes { get; private set; }

        public ClassProvideFile(byte[] bytes)
        {
            actBytes = bytes;
        }
    }

    public class ClassProvideFileLambda : ClassProvideFile
    {
        private Func<byte[]> func;
        /// <summary>
        /// base(null) leaves the base array empty, so each read of actBytes calls func again.
        /// </summary>
        public ClassProvideFileLambda(Func<byte[]> func) : base(null)
        {
            this.func = func;
        }

        public override byte[] actBytes
        {
            get
            {
                return func();
            }
        }
    }
}
