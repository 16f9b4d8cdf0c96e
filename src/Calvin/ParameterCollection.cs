using System;
using System.Collections;
using System.Collections.Generic;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Collection of unique <see cref="IParameter">IParameter</see>s that can be enumerated or accessed by index or name.
    /// </summary>
    public class ParameterCollection : ICollection<IParameter>
    {
        private readonly IList<IParameter> parameters;

        // must use ordinal string comparer since parameter names are case-sensitive
        private readonly IDictionary<string, IParameter> parameterMap;

        /// <summary>
        /// Initializes an empty parameter collection.
        /// </summary>
        public ParameterCollection()
            : this(new IParameter[0])
        {
        }

        /// <summary>
        /// Initializes a parameter collection with the given initial elements.
        /// </summary>
        /// <param name="parameters"> the initial parameters </param>
        public ParameterCollection(IEnumerable<IParameter> parameters)
        {
            // preserves order of parameters
            this.parameters = new List<IParameter>();
            // Dictionary uses ordinal comparison by default, which keeps parameter names
            // case-sensitive.
            this.parameterMap = new Dictionary<string, IParameter>();
            foreach (var p in parameters)
            {
                // As with Add, a later parameter replaces an earlier one of the same name.
                Add(p);
            }
        }

        /// <summary>
        /// Gets the number of parameters in this collection.
        /// </summary>
        public int Count { get { return parameters.Count; } }

        /// <summary>
        /// Returns <c>false</c>; this collection allows addition/removal of parameters.
        /// </summary>
        public bool IsReadOnly { get { return parameters.IsReadOnly; } }

        /// <summary>
        /// Adds the given parameter to this collection. If a parameter with the
        /// same name already exists, that parameter will be removed.
        /// </summary>
        /// <param name="parameter"> the parameter to add </param>
        /// <exception cref="ArgumentNullException"> if the parameter is <c>null</c> </exception>
        public void Add(IParameter parameter)
        {
            if (parameter == null)
                throw new ArgumentNullException("Parameter cannot be null.");
            // ensure uniqueness of names in collection
            this.Remove(parameter.Name);
            // append to end of collection
            this.parameters.Add(parameter);
            this.parameterMap[parameter.Name] = parameter;
        }

        /// <summary>
        /// Removes all parameters from this collection.
        /// </summary>
        public void Clear()
        {
            this.parameters.Clear();
            this.parameterMap.Clear();
        }

        /// <summary>
        /// Indicates whether this collection contains a parameter with the given name.
        /// </summary>
        /// <param name="parameterName"> the parameter name to look for </param>
        /// <returns> <c>true</c> if found; <c>false</c> otherwise </returns>
        /// <exception cref="ArgumentNullException"> if the given name is <c>null</c> </exception>
        public bool Contains(string parameterName)
        {
            if (parameterName == null)
                throw new ArgumentNullException("Parameter name cannot be null.");
            return this.parameterMap.ContainsKey(parameterName);
        }

        /// <summary>
        /// Indicates whether this collection contains the given parameter.
        /// </summary>
        /// <param name="parameter"> the parameter to look for </param>
        /// <returns> <c>true</c> if found; <c>false</c> otherwise </returns>
        /// <exception cref="ArgumentNullException"> if the given parameter is <c>null</c> </exception>
        public bool Contains(IParameter parameter)
        {
            if (parameter == null)
                throw new ArgumentNullException("Parameter cannot be null.");
            // Matches by name only, so a different parameter object with the same name also counts
            // as contained.
            return Contains(parameter.Name);
        }

        /// <summary>
        /// Copies the parameters in this collection to the given array starting
        /// at the given array index.
        /// </summary>
        /// <param name="array"> the array to which parameters will be copied </param>
        /// <param name="arrayIndex"> the starting index </param>
        public void CopyTo(IParameter[] array, int arrayIndex)
        {
            this.parameters.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Returns an enumerator over the parameters in this collection.
        /// </summary>
        /// <returns> enumerator over parameters </returns>
        public IEnumerator<IParameter> GetEnumerator()
        {
            return this.parameters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.parameters.GetEnumerator();
        }

        /// <summary>
        /// Removes the parameter with the given name from this collection.
        /// </summary>
        /// <param name="parameterName"> the name of the parameter to remove </param>
        /// <returns> <c>true</c> if found and removed; <c>false</c> otherwise </returns>
        public bool Remove(string parameterName)
        {
            IParameter parameter;
            // A null name throws from the Dictionary, since this method does not check for null.
            if (this.parameterMap.TryGetValue(parameterName, out parameter))
            {
                this.parameterMap.Remove(parameterName);
                // Removes the object found in the map. If the input had duplicate names, earlier
                // list entries with that name are left behind.
                this.parameters.Remove(parameter);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the given parameter from this collection.
        /// </summary>
        /// <param name="parameter"> the parameter to remove </param>
        /// <returns> <c>true</c> if found and removed; <c>false</c> otherwise </returns>
        public bool Remove(IParameter parameter)
        {
            // List.Remove uses Equals, which Parameter does not override, so only the same object
            // instance matches.
            if (this.parameters.Remove(parameter))
            {
                // Removes whatever map entry has this name, even if it points to a different
                // object with that name.
                this.parameterMap.Remove(parameter.Name);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the parameter with the given index.
        /// </summary>
        /// <param name="index"> index of parameter </param>
        /// <returns> the parameter </returns>
        public IParameter this[int index]
        {
            get { return this.parameters[index]; }
        }

        /// <summary>
        /// Gets the parameter with the given name.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <returns> the parameter </returns>
        /// <exception cref="ArgumentNullException"> if the given name is <c>null</c> </exception>
        /// <exception cref="KeyNotFoundException"> if no parameter with the given name exists </exception>
        public IParameter this[string parameterName]
        {
            get
            {
                if (parameterName == null)
                    throw new ArgumentNullException("Parameter name cannot be null.");
                // An unknown name throws KeyNotFoundException.
                return this.parameterMap[parameterName];
            }
        }

        /// <summary>
        /// Attempts to retrieve the parameter with the given name.
        /// </summary>
        /// <param name="parameterName"> the parameter name </param>
        /// <param name="parameter"> the parameter if found </param>
        /// <returns> <c>true</c> if found; <c>false</c> otherwise </returns>
        /// <exception cref="ArgumentNullException"> if the given name is <c>null</c> </exception>
        public bool TryGet(string parameterName, out IParameter parameter)
        {
            if (parameterName == null)
                throw new ArgumentNullException("Parameter name cannot be null.");
            return this.parameterMap.TryGetValue(parameterName, out parameter);
        }

        /// <summary>
        /// Adds a parameter representing a byte to this collection.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <param name="value"> value of parameter </param>
        public void SetByteParameter(string parameterName, sbyte value)
        {
            Add(new ByteParameter(parameterName, value));
        }

        /// <summary>
        /// Adds a parameter representing an unsigned byte to this collection.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <param name="value"> value of parameter </param>
        public void SetUByteParameter(string parameterName, byte value)
        {
            Add(new UByteParameter(parameterName, value));
        }

        /// <summary>
        /// Adds a parameter representing a short to this collection.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <param name="value"> value of parameter </param>
        public void SetShortParameter(string parameterName, short value)
        {
            Add(new ShortParameter(parameterName, value));
        }

        /// <summary>
        /// Adds a parameter representing an unsigned short to this collection.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <param name="value"> value of parameter </param>
        public void SetUShortParameter(string parameterName, ushort value)
        {
            Add(new UShortParameter(parameterName, value));
        }

        /// <summary>
        /// Adds a parameter representing an integer to this collection.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <param name="value"> value of parameter </param>
        public void SetIntParameter(string parameterName, int value)
        {
            Add(new IntParameter(parameterName, value));
        }

        /// <summary>
        /// Adds a parameter representing an unsigned integer to this collection.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <param name="value"> value of parameter </param>
        public void SetUIntParameter(string parameterName, uint value)
        {
            Add(new UIntParameter(parameterName, value));
        }

        /// <summary>
        /// Adds a parameter representing a float to this collection.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <param name="value"> value of parameter </param>
        public void SetFloatParameter(string parameterName, float value)
        {
            Add(new FloatParameter(parameterName, value));
        }

        /// <summary>
        /// Adds a parameter representing an ASCII string to this collection.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <param name="value"> value of parameter </param>
        public void SetStringParameter(string parameterName, string value)
        {
            // Replaces any parameter with the same name. The size comes from value.Length, so a
            // null value throws.
            Add(new StringParameter(parameterName, CalvinType.String, value));
        }

        /// <summary>
        /// Adds a parameter representing a Unicode string to this collection.
        /// </summary>
        /// <param name="parameterName"> name of parameter </param>
        /// <param name="value"> value of parameter </param>
        public void SetWStringParameter(string parameterName, string value)
        {
            // Replaces any parameter with the same name. The size is twice the character count.
            Add(new StringParameter(parameterName, CalvinType.WString, value));
        }

    }
}
