// Stands in for the JalreZa framework: the base of commands run through the data portal.
using System;
using System.Runtime.Serialization;

namespace JalreZa.Business
{
    /// <summary>
    /// What the data portal runs on its server-side copy of a command.
    /// </summary>
    internal interface IDataPortalCommand
    {
        void Execute();
    }

    /// <summary>
    /// What the data portal runs on the server-side object that it fetches.
    /// </summary>
    internal interface IDataPortalFetchable
    {
        void Fetch(object criteria);
    }

    [Serializable]
    public abstract class CommandBase<T> : ObjectBase<T>, IDataPortalCommand where T : CommandBase<T>
    {
        protected CommandBase()
        {
        }

        protected CommandBase(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// The command's work on the server side.
        /// </summary>
        protected virtual void DataPortalExecute()
        {
        }

        void IDataPortalCommand.Execute()
        {
            DataPortalExecute();
        }
    }
}
