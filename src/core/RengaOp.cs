/*
 * Wraps a Renga operation so that changes are kept only after Commit and are rolled back on
 * Dispose otherwise.
 */
using System;
using Renga;

namespace IxtaTix
{
    public sealed class ROp : IDisposable
    {
        private readonly IOperation op;
        private bool done;
        public ROp(IProject p)
        {
            if (p.HasActiveOperation()) throw new IdsError("В Renga выполняется другая операция — завершите её и повторите.");
            op = p.CreateOperation();
            op.Start();
        }
        public void Commit() { op.Apply(); done = true; }
        /// <summary>
        /// If Apply throws, done stays false and a rollback is still attempted; rollback errors are
        /// swallowed.
        /// </summary>
        public void Dispose() { if (!done) try { op.Rollback(); } catch { } }
    }
}
