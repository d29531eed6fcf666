/*
 * Wraps a string sequence in an enumerator that Program steps through by hand. MoveNext advances,
 * Current reads the argument at the present position, and Reset starts again by asking the stored
 * sequence for a new enumerator. Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace MacDrive.UsageApp
{
    class ArgsEnumerator : IEnumerator<string>
    {
        readonly IEnumerable<string> _args;
        IEnumerator<string> _argsEnumerator;
        public ArgsEnumerator(IEnumerable<string> args)
        {
            _args = args;
            _argsEnumerator = _args.GetEnumerator();

        }

        #region IEnumerator<string> Members

        public string Current
        {
            get { return _argsEnumerator.Current; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region IEnumerator Members

        object IEnumerator.Current
        {
            get { return _argsEnumerator.Current; }
        }

        public bool MoveNext()
        {
            return _argsEnumerator.MoveNext();
        }

        public void Reset()
        {
            // Reset takes a fresh enumerator from the stored sequence instead of resetting the
            // current one. Restarting therefore depends on the sequence yielding again from its
            // start.
            _argsEnumerator = _args.GetEnumerator();
        }

        #endregion
    }
}
