/*
 * A time series of doubles that stores its values in a List and reads them back relative to a bar
 * position. Constructors copy results from a LinkedList, or from the first numResultElems slots of
 * an int or double array, and pass a start index to the TimeSeries base. Reads go through the
 * indexer or GetValue, which subtract the inherited Offset from the requested position and return
 * NaN before the stored range. The IList members for writing, searching and enumerating throw
 * NotSupportedException. Storage therefore changes only through Add, AddRange, RemoveAt or by
 * replacing Data.
 */
using JalveVel.Edge.Scripting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TicTacTec.TA.Library;

namespace JalveVel.Edge
{
    public class DataSeries :
    TimeSeries,
    ICacheableResult,
    IList<double>
    {
        private List<double> data;

        /// <summary>
        /// This constructor leaves the storage list null, so a subclass must assign Data before
        /// Add, AddRange or any read.
        /// </summary>
        protected DataSeries(string name) :
        base(name)
        {

        }

        internal DataSeries(TimeSeries timeSeries, string name, LinkedList<double> data) :
            base(timeSeries, name, 0)
        {
            //  Save the data
            this.data = new List<double>(data.Count);

            AddRange(data);
        }

        /// <summary>
        /// Copies only the first numResultElems entries, converting each int to double; the array
        /// may be longer than that count but not shorter, or indexing throws.
        /// </summary>
        internal DataSeries(TimeSeries timeSeries, string name, int[] data, int numResultElems, int begIdx) :
            base(timeSeries, name, begIdx)
        {
            //  Save the data
            this.data = new List<double>(numResultElems);

            for (int i = 0; i < numResultElems; i++)
            {
                Add(data[i]);
            }
        }

        /// <summary>
        /// Same as the int overload without conversion; here begIdx defaults to 0.
        /// </summary>
        internal DataSeries(TimeSeries timeSeries, string name, double[] data, int numResultElems, int begIdx = 0) :
            base(timeSeries, name, begIdx)
        {
            //  Save the data
            this.data = new List<double>(numResultElems);

            for (int i = 0; i < numResultElems; i++)
            {
                Add(data[i]);
            }
        }

        internal List<double> Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }

        #region IList<double> Members

        public int IndexOf(double item)
        {
            throw new NotSupportedException();
        }

        public void Insert(int index, double item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes from storage by raw position, without the Offset adjustment the indexer applies.
        /// </summary>
        public void RemoveAt(int index)
        {
            Data.RemoveAt(index);
        }

        public virtual double this[int index]
        {
            get
            {
                // Example with five stored values and Offset 3: a context-aware index of 7 reads
                // data[4], an index of 2 gives -1 and returns NaN, and an index of 8 gives 5 and
                // throws after logging. When the inherited Count is positive but nothing is stored
                // yet, any adjusted index below Count returns NaN before the range check is
                // reached.
                int idx = GetContextAwareIndex(index) - Offset;

                //  If there isn't any data yet, return NaN
                if (Count > 0 && data.Count == 0)
                {
                    if (idx < Count)
                    {
                        return double.NaN;
                    }
                }

                if (idx >= data.Count)
                {
                    //  Log some basic debug data
                    Serilog.Log.Debug($"{exceptionBarIndexOutOfRange}, ContextDate:{TimeSeriesContext.Instance.Date}, RequestedIndex:{index}, Offset:{Offset}, AdjustedIndex:{idx}");
                    throw new IndexOutOfRangeException(exceptionBarIndexOutOfRange);
                }

                if (idx < 0)
                {
                    return double.NaN;
                }

                return data[idx];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// IndexOf(DateTime) is inherited and returns a bar index, which is shifted by Offset
        /// before indexing storage; a date before Offset reads NaN, as in the indexer.
        /// </summary>
        public double GetValue(DateTime date)
        {
            int idx = IndexOf(date) - Offset;
            return idx < 0 ? double.NaN : data[idx];
        }

        public double[] ToArray()
        {
            return data.ToArray();
        }

        #endregion

        #region ICollection<double> Members

        public void Add(double item)
        {
            data.Add(item);
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(double item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(double[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public bool Remove(double item)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable<double> Members

        public IEnumerator<double> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }

        #endregion

        public void AddRange(IEnumerable<double> collection)
        {
            data.AddRange(collection);
        }
    }
}
