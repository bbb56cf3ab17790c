// Stands in for the JalreZa framework: the base of fetch criteria.
using System;
using System.Runtime.Serialization;
using JalreZa.Business.FieldManager;
using JalreZa.Data;

namespace JalreZa.Business
{
    [Serializable]
    public abstract class CriteriaBase<T> : ObjectBase<T> where T : CriteriaBase<T>
    {
        protected CriteriaBase()
        {
        }

        protected CriteriaBase(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// The registered properties by name, as parameters of a stored routine.
        /// </summary>
        public virtual DataMap GetParameters()
        {
            var parameters = new DataMap();
            foreach (IPropertyInfo property in FieldProperties)
                parameters.Add(property.Name, ReadPropertyValue(property));
            return parameters;
        }
    }
}
