using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using JalveVel.Edge.Scripting;

namespace JalveVel.Edge
{
    /// <summary>
    /// One symbol's data on one date. Data is a name-to-value map, and PrevItem chains to an
    /// earlier event for composite lookups.
    /// </summary>
    [Serializable()]
    public class EdgeEvent : IEquatable<EdgeEvent>
    {
        EventDate column;
        EdgeEvent prevItem;
        Dictionary<string, object> data;
        string symbol;
        FormulaBase chartFormula;

        /// <summary>
        /// Only the symbol is copied. Data, column, previous item and formula all start empty.
        /// </summary>
        internal EdgeEvent(EdgeEvent source)
        {
            this.symbol = source.symbol;
            Initialize();
        }
        /// <summary>
        /// The symbol is inherited from prevItem, so prevItem must not be null.
        /// </summary>
        internal EdgeEvent(EventDate column, EdgeEvent prevItem)
        {
            this.prevItem = prevItem;
            this.column = column;
            this.symbol = prevItem.symbol;
            Initialize();
        }

        internal EdgeEvent(EventDate column, string symbol)
        {
            this.column = column;
            this.symbol = symbol;
            Initialize();
        }

        internal EdgeEvent(string symbol)
        {
            this.symbol = symbol;
            Initialize();
        }

        void Initialize()
        {
            data = new Dictionary<string, object>();
        }

        /// <summary>
        /// Returns the event symbol.
        /// </summary>
        public string Symbol
        {
            get
            {
                return symbol;
            }
        }

        /// <summary>
        /// Gets or sets an AID with the specified name.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public object this[string index]
        {
            // Reading a missing name throws KeyNotFoundException and does not search PrevItem. Use
            // GetEventValue or TryGetData when a name may be absent.
            get
            {
                return data[index];
            }
            set
            {
                this.data[index] = value;
            }
        }

        /// <summary>
        /// Gets or sets the formula used to render the charts of the event underlying.
        /// </summary>
        public FormulaBase ChartFormula
        {
            get
            {
                return chartFormula;
            }
            set
            {
                chartFormula = value;
            }
        }

        /// <summary>
        /// Returns the date-column containing this event
        /// </summary>
        public EventDate Column
        {
            get
            {
                //  If we have a prev item, all dates will be the same so no need to check it
                return this.column;                
            }
            set
            {
                column = value;
            }
        }

        /// <summary>
        /// Gets the data associated with the specified name; false if the value does not exist.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool TryGetData(string name, out object data)
        {
            bool retVal = false;

            retVal = this.data.TryGetValue(name, out data);
            return retVal;
        }

        /// <summary>
        /// Gets the names of all data added to this event.
        /// </summary>
        /// <returns></returns>
        public List<string> GetDataNames()
        {
            List<string> dataNames = new List<string>();
            EdgeEvent currEvent = this;
            while(currEvent != null)
            {
                currEvent.getDataNames(dataNames);
                currEvent = currEvent.PrevItem;
            }
            return dataNames;
        }

        void getDataNames(List<string> dataNames)
        {
            foreach (KeyValuePair<string, object> item in this.data)
            {
                dataNames.Add(item.Key);
            }
        }

        /// <summary>
        /// Returns the name of the first event data item on this event found in the AIDs collection.
        /// </summary>
        /// <returns></returns>
        string getFirstDataName()
        {
            string name = string.Empty;
            List<string> dataNames = GetDataNames();
            if (dataNames.Count > 0)
            {
                name = dataNames[0];
            }
            return name;
        }

        /// <summary>
        /// Clears all data added to this event.
        /// </summary>
        public void ClearData()
        {
            data = new Dictionary<string, object>();
        }

        /// <summary>
        /// Returns the value associated with the specified data name if it exists. If the data name does not
        /// exist, NaN is returned.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public double GetEventValue(string name)
        {
            object item = null;

            //  Ascend the event-chain searching for our value
            for (EdgeEvent evt = this; evt != null; evt = evt.PrevItem)
            {
                if (evt.TryGetData(name, out item))
                {
                    break;
                }
            }

            double retVal = double.NaN;
            if (item != null)
            {
                //  Only convert to a double if it is one
                if (item is double)
                {
                    retVal = (double)item;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Gets the next item preceding this one for composite events.
        /// </summary>
        public EdgeEvent PrevItem
        {
            get
            {
                return prevItem;
            }
        }

        /// <summary>
        /// Gets or sets whether or not the user has marked this event for later discard.
        /// </summary>
        public bool MarkForDiscard
        {
            get;
            set;
        }

        #region IEquatable<Event> Members

        /// <summary>
        /// Equality is case-insensitive on symbol alone, so two events for the same symbol on
        /// different dates are equal. A null other throws.
        /// </summary>
        public bool Equals(EdgeEvent other)
        {
            return (string.Compare(this.symbol, other.symbol, true) == 0);
        }
        #endregion

        public override int GetHashCode()
        {
            // Note from documentation: "You should not test a hash code for equality when the object 
            // that generated it is different from the object that a test hash code was obtained, 
            // because the hash code only compares hash buckets."
            //
            // So as a bit of a shortcut I'm going to use the hash of the symbol this event is for.
            return symbol.ToUpper().GetHashCode();
        }
    }
}
