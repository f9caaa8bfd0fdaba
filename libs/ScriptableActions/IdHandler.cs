using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Serialization;

namespace ScriptableActions
{
    /// <summary>
    /// Hands every object a unique, increasing Id for the session, so actions and scripts can name the
    /// layer they work on. Ids are not saved: a loaded project numbers its layers anew after Reset.
    /// </summary>
    [Serializable()]
    [DataContract()]
    public abstract class IdHandler
    {
        private static int _lastId;

        [NonSerialized]
        private int _id;

        protected IdHandler()
        {
            _id = nextId();
        }

        [XmlIgnore]
        public int Id => _id;

        /// <summary>
        /// An optional name given by the code that created the object.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The name, or the Id as text when no name is set.
        /// </summary>
        [XmlIgnore]
        public string NameOrId => string.IsNullOrEmpty(Name) ? Id.ToString() : Name;

        /// <summary>
        /// Starts numbering from 1 again, e.g. before a project is loaded.
        /// </summary>
        public static void Reset()
        {
            Interlocked.Exchange(ref _lastId, 0);
        }

        /// <summary>
        /// Hands out Ids above lastId from now on (when lastId is above the last one handed out),
        /// e.g. after loading another project, which numbers from 1 again, beside the open one.
        /// </summary>
        public static void ContinueAfter(int lastId)
        {
            int current;
            do
            {
                current = _lastId;
                if (current >= lastId)
                    return;
            }
            while (Interlocked.CompareExchange(ref _lastId, lastId, current) != current);
        }

        /// <summary>
        /// Gives the object a new Id, e.g. when it moves into a project whose objects may carry its
        /// old one.
        /// </summary>
        public void RenewId()
        {
            _id = nextId();
        }

        private static int nextId()
        {
            return Interlocked.Increment(ref _lastId);
        }

        // DataContract deserialisation runs no constructor, so the Id is handed out here.
        [OnDeserializing]
        private void onDeserializing(StreamingContext context)
        {
            _id = nextId();
        }
    }
}
