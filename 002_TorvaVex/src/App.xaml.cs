/*
 * Gives a disposable base where Dispose runs the cleanup once, suppresses finalization and marks
 * the object, so that MethodForPublic throws from then on.
 */
using DBLib;
using System;
using System.Windows;
using Newtonsoft.Json;
using System.Net.Sockets;

namespace TorvaVex
{
    class IDisposeBase : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Repeat calls return at once, and the flag is set only after the managed-resources
        /// branch.
        /// </summary>
        protected virtual void Dispose(bool shouldDisposeManagedReources)
        {
            if (AlreadyDisposed) return;  //不是异常信号，下边才是

            if (shouldDisposeManagedReources)
            {

            }

            AlreadyDisposed = true;
        }
        public void MethodForPublic()
        {
            if (AlreadyDisposed) throw new Exception("object has been disposed!");  //异常信号
        }
        bool AlreadyDisposed = false;  //初始值为false
    }
}
