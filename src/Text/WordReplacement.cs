/*
 * Describes one span of text to replace: its start index, its length, the matched text, an
 * exclusive end position and the kind of replacement.
 */
using System;

namespace Pulse.Text
{
    public class WordReplacement
    {
        private int _index;
        private int _length;
        private int _upperBound;
        private string _text;
        private ReplacementType _type;

        public WordReplacement(int index, int length, string text, ReplacementType type)
        {
            this.Index = index;
            this.Length = length;
            this._text = text;
            // Computed once from index and Length; for example, index 4 and length 6 give 10.
            // Later changes to Index or Length do not update UpperBound.
            this._upperBound = index + Length;
            this.Type = type;
        }

        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public int Length
        {
            get { return _length; }
            set { _length = value; }
        }

        public int UpperBound
        {
            get { return _upperBound; }
            set { _upperBound = value; }
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public ReplacementType Type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
