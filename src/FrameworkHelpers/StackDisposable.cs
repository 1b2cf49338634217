using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.FrameworkHelpers
{
    /// <summary>
    ///   <para>Owns one or more <see cref="IDisposable" /> resources. Can be implicitly cast to <see cref="IDisposable" />.</para>
    /// </summary>
    public sealed class StackDisposable : IDisposable
    {
        /// <summary>
        /// A null field marks the instance as disposed.
        /// </summary>
        private Stack<IDisposable>? disposables = new Stack<IDisposable>();

        /// <summary>
        ///   <para>Indicates whether this instance has been disposed.</para>
        /// </summary>
        public bool IsDisposed => disposables == null;

        /// <summary>
        ///   <para>Adds a <see cref="IDisposable" /> resource to the collection.</para>
        /// </summary>
        /// <param name = "disposable"><see cref="IDisposable" /> resource.</param>
        /// <exception cref = "System.ArgumentNullException"><paramref name = "disposable"/> is <see langword="null" />.</exception>
        /// <exception cref = "System.ObjectDisposedException">This instance has been disposed.</exception>
        public void Push(IDisposable disposable)
        {
            if (disposable == null)
            {
                throw new ArgumentNullException(nameof(disposable));
            }

            if (disposables == null)
            {
                throw new ObjectDisposedException(nameof(StackDisposable));
            }

            disposables.Push(disposable);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (disposables == null)
            {
                return;
            }

            // Cleared before unwinding, so a repeated or reentrant Dispose returns at once. If one
            // item throws, the ones still on the stack are left undisposed.
            var captured = disposables;
            disposables = null;

            // Unwind remaining resources, disposing them one at a time.
            while (captured.Count > 0)
            {
                // Pop order disposes the resources in reverse order of Push, last added first.
                captured.Pop().Dispose();
            }
        }
    }
}
