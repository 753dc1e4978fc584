/*
 * Marks a place in the chat as a message index, an element index within it and a character offset.
 * The comparison operators order these places field by field, so a selection's begin and end can
 * be compared to find which comes first.
 */
namespace ExtControls
{
    internal struct SelectionData
    {
        public int message;
        public int elem;
        public int pos;

        public override bool Equals(object obj)
        {
            return false;
        }

        public override int GetHashCode()
        {
            return 0;
        }

        private static bool IsEqualIntern(SelectionData lhs, SelectionData rhs)
        {
            return (
                lhs.message == rhs.message &&
                lhs.elem == rhs.elem &&
                lhs.pos == rhs.pos
            );
        }


        /// <summary>
        /// Compares lexicographically: message first, then elem, then pos. For example (2,0,9) &lt;
        /// (2,1,0), because elem decides before pos is looked at.
        /// </summary>
        private static bool IsLessIntern(SelectionData lhs, SelectionData rhs)
        {
            if (lhs.message < rhs.message)
                return true;
            else if (lhs.message > rhs.message)
                return false;

            if (lhs.elem < rhs.elem)
                return true;
            else if (lhs.elem > rhs.elem)
                return false;

            if (lhs.pos < rhs.pos)
                return true;
            else if (lhs.pos > rhs.pos)
                return false;

            // Equal positions reach this line, so both < and > give false for them.
            return false;
        }


        static public bool operator <(SelectionData lhs, SelectionData rhs)
        {
            return IsLessIntern(lhs, rhs);
        }

        static public bool operator >(SelectionData lhs, SelectionData rhs)
        {
            return IsLessIntern(rhs, lhs);
        }

        /// <summary>
        /// == and != compare all three fields through IsEqualIntern; Equals and GetHashCode do not
        /// use them.
        /// </summary>
        static public bool operator ==(SelectionData lhs, SelectionData rhs)
        {
            return IsEqualIntern(lhs, rhs);
        }

        static public bool operator !=(SelectionData lhs, SelectionData rhs)
        {
            return !IsEqualIntern(lhs, rhs);
        }
    }
}
