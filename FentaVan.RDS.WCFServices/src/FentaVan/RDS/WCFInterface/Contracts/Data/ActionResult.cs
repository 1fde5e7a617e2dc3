/*
 * Serializable reply of an acknowledged receive: a result state, whose only value is Okay, and a
 * data string, both set once by the constructor.
 */
using System.Runtime.Serialization;

namespace FentaVan.RDS.WCFInterface.Contracts.Data
{
    public enum EResultState
    {
        Okay
    }

    [DataContract]
    public class ActionResult
    {
        public ActionResult(EResultState state, string data)
        {
            State = state;
            Data = data;
        }

        [DataMember]
        public EResultState State { get; private set; }

        [DataMember]
        public string Data { get; private set; }
    }
}
