// Stand-in for Unity's ResourceManagement async operations: a handle that is complete when created, with its status, result and error.
using System;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    public struct AsyncOperationHandle<TObject>
    {
        public AsyncOperationHandle(TObject result, AsyncOperationStatus status, Exception exception)
        {
            Result = result;
            Status = status;
            OperationException = exception;
        }

        public bool IsDone => Status != AsyncOperationStatus.None;
        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public Exception OperationException { get; }
    }
}
