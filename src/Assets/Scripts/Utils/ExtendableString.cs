/*
 * Wraps a piece of source text together with its kind, priority and the line, character offset and
 * length it came from, so the text can pass through processing while keeping a reference to its
 * origin. Equality and conversion to string consider only the text.
 */
using System;

namespace jalledex.basicIC10Compiler.Utils {

	public class ReferencedString : IEquatable<string>, IEquatable<ReferencedString> {
        public enum StringType {
            Undefined,
            Code,
            Label,
            Comment,
            Error
        }
        
        public enum StringPriority {
            Undefined,
            Debug,
            Optional,
            Helpful,
            Important,
            Critical
        }
        
        // -----------------------------
        // Interface methods

		public static implicit operator string(ReferencedString _referencedString) { // simple cast operator
			return _referencedString.text;
		}

	        
		/// <summary>
		/// Position fields are taken as given; the shorter constructors set all three to 0.
		/// </summary>
		public ReferencedString(string _text, StringType _type, StringPriority _priority, int _lineRef, int _charRef, int _charLength) {
			text = _text;
			type = _type;
            priority = _priority;
			lineRef = _lineRef;
			charRef = _charRef;
			charLength = _charLength;
		}
		public ReferencedString(string _text) : this(_text, StringType.Undefined, StringPriority.Undefined) {}
		public ReferencedString(string _text, StringType _type, StringPriority _priority) : this(_text, _type, _priority, 0, 0, 0) {}
		public ReferencedString(ReferencedString _copyFrom) { // copy constructor
			text = _copyFrom.text;
			type = _copyFrom.type;
            priority = _copyFrom.priority;
			lineRef = _copyFrom.lineRef;
			charRef = _copyFrom.charRef;
			charLength = _copyFrom.charLength;
		}

		/// <summary>
		/// Keeps the type, priority and position of the source but swaps the text, e.g. for a
		/// rewritten token that should still point at its original place.
		/// </summary>
		public ReferencedString(ReferencedString _copyFrom, string _text) { // copy constructor, but change the text
			text = _text;
			type = _copyFrom.type;
            priority = _copyFrom.priority;
			lineRef = _copyFrom.lineRef;
			charRef = _copyFrom.charRef;
			charLength = _copyFrom.charLength;
		}

		
		public bool isLabel() {
			return type == StringType.Label;
		}
		
		public bool isComment() {
			return type == StringType.Comment;
		}
		
		
		public string text		= "";
		public StringType type;
        public StringPriority priority;
		public int lineRef;
		public int charRef;
		public int charLength;
		
		public string ToLower() {
			return text.ToLower();
		}
        
        bool IEquatable<string>.Equals(string _other) {
            return text == _other;
        }
        /// <summary>
        /// Both equality methods compare only the text, ignoring type, priority and position; as
        /// explicit implementations they are reached only through the IEquatable interfaces.
        /// </summary>
        bool IEquatable<ReferencedString>.Equals(ReferencedString _other) {
            return text == _other.text;
        }
        public override string ToString() {
            return text;
        } 
	}

}
