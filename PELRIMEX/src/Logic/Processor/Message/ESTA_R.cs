/*
 * Handles an incoming ESTA_R message, which matches the ESTA requests sent elsewhere through
 * Common.Request, by only calling Alive on the connection; nothing is parsed and no reply is sent.
 * Errors are logged with their message alone, without the connection details the other handlers
 * log.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class ESTA_R : ICommon, IDisposable
    {
        private bool disposedValue;

        public ESTA_R()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public void Processing(Common pUser, string pMessage)
        {
            try
            {
                pUser.Alive();
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Engine.Instance?.Logger?.ERROR($"{e.Message}");
            }
            catch (Exception e)
            {
                Engine.Instance?.Logger?.ERROR($"{e.Message}");
            }
        }
    }
}
