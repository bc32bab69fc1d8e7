// Stands in for WinSCP's TransferOperationResult and TransferEventArgs (WinSCPnet.dll, not served):
// what PutFiles sent and what failed.
using System.Collections.Generic;

namespace WinSCP
{
    public sealed class TransferEventArgs
    {
        public string FileName { get; internal set; }
        public string Destination { get; internal set; }
    }

    public sealed class TransferOperationResult
    {
        public List<TransferEventArgs> Transfers { get; } = new List<TransferEventArgs>();
        public List<SessionRemoteException> Failures { get; } = new List<SessionRemoteException>();
        public bool IsSuccess => Failures.Count == 0;

        /// <summary>
        /// Throws the first failure, if any.
        /// </summary>
        public void Check()
        {
            if (!IsSuccess) throw Failures[0];
        }
    }
}
