/*
 * Base record for get-all replies, carrying a correlation id and a Data list. The default
 * constructor starts Data as an empty list, and the copy constructor shares the original's list
 * reference.
 */
using dalrimex.Bus.Contracts;
using dalrimex.Bus.Saga.Contracts;
using System.Collections.Generic;

namespace dalrimex.Bus.Saga
{
    public abstract record EntityResponseGetAllBase<TMessage> : CorrelatedByGuid, IDataMessage<TMessage>
    {
        protected EntityResponseGetAllBase(EntityResponseGetAllBase<TMessage> original) : base(original)
        {
            Data = original.Data;
        }

        protected EntityResponseGetAllBase() : base()
        {
            Data = new List<TMessage>();
        }

        public IList<TMessage> Data { get; set; }
    }
}
