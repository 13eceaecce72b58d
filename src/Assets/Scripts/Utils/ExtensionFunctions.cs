/*
 * Adds lookups by plain string to dictionaries keyed by ReferencedString, matching on each key's
 * text rather than on the key object, plus a conversion of a ReferencedString list into its texts.
 * Every lookup scans the entries one by one, so its cost grows linearly with dictionary size, and
 * a null dictionary throws a plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace jalledex.basicIC10Compiler.Utils {
    public static class ExtensionFunctions {

        public static List<string> ToStringList(this List<ReferencedString> _inputList) {
            // Capacity is set to the input count up front, so adding never reallocates; texts keep
            // the order of the input list.
            List<string> outputList = new List<string>(_inputList.Count);
            foreach(ReferencedString _str in _inputList) {
                outputList.Add(_str.text);
            }

            return outputList;
        }

        // =================================================================================
		// ===============================================================================
		// =================================================================================
		// Dictionary<ReferencedString, string> Extension

		public static bool ContainsKey(this Dictionary<ReferencedString, string> _dictionary, string _lookupKey) {
            if(_dictionary == null) {
                throw new System.Exception("Dictionary not set to an instance of an object!");
            }
			// A string argument cannot convert to ReferencedString, so the compiler picks this
			// extension over Dictionary's own ContainsKey; keys match by text, and distinct keys
			// may share one text.
			foreach(KeyValuePair<ReferencedString, string> kvp in _dictionary) {
				if(kvp.Key.text == _lookupKey) {
					return true;
				}
			}
			return false;
		}

		public static string GetValue(this Dictionary<ReferencedString, string> _dictionary, string _lookupKey) {
            if(_dictionary == null) {
                throw new System.Exception("Dictionary not set to an instance of an object!");
            }
			foreach(KeyValuePair<ReferencedString, string> kvp in _dictionary) {
				// When several keys share the text, the first one the enumeration yields wins.
				if(kvp.Key.text == _lookupKey) {
					return kvp.Value;
				}
			}
			return null; // default return, if key is not found. Do not throw an exception.
		}
		public static bool TryGetValue(this Dictionary<ReferencedString, string> _dictionary, string _lookupKey, out string _result) {
            if(_dictionary == null) {
                throw new System.Exception("Dictionary not set to an instance of an object!");
            }
			foreach(KeyValuePair<ReferencedString, string> kvp in _dictionary) {
				if(kvp.Key.text == _lookupKey) {
					_result = kvp.Value;
					return true;
				}
			}
			// On a miss _result is default, which is null here and 0 in the int overload, so
			// callers must check the returned flag.
			_result = default;
			return false;
		}



		// =================================================================================
		// ===============================================================================
		// =================================================================================
		// Dictionary<ReferencedString, int> Extension

		public static bool ContainsKey(this Dictionary<ReferencedString, int> _dictionary, string _lookupKey) {
            if(_dictionary == null) {
                throw new System.Exception("Dictionary not set to an instance of an object!");
            }
			foreach(KeyValuePair<ReferencedString, int> kvp in _dictionary) {
				if(kvp.Key.text == _lookupKey) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same text-based scan as the string-valued overload, for dictionaries mapping text to an
		/// int.
		/// </summary>
		public static bool TryGetValue(this Dictionary<ReferencedString, int> _dictionary, string _lookupKey, out int _result) {
            if(_dictionary == null) {
                throw new System.Exception("Dictionary not set to an instance of an object!");
            }
			foreach(KeyValuePair<ReferencedString, int> kvp in _dictionary) {
				if(kvp.Key.text == _lookupKey) {
					_result = kvp.Value;
					return true;
				}
			}
			_result = default;
			return false;
		}
    }

}
