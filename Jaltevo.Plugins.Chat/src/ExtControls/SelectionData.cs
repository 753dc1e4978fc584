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

        private static bool IsEqualIntern(SelectionData v1, SelectionData v2)
        {
            return (
                v1.message == v2.message &&
                v1.elem == v2.elem &&
                v1.pos == v2.pos
            );
        }


        private static bool IsLessIntern(SelectionData v1, SelectionData v2)
        {
            if (v1.message < v2.message)
                return true;
            else if (v1.message > v2.message)
                return false;

            if (v1.elem < v2.elem)
                return true;
            else if (v1.elem > v2.elem)
                return false;

            if (v1.pos < v2.pos)
                return true;
            else if (v1.pos > v2.pos)
                return false;

            return false;
        }


        static public bool operator <(SelectionData v1, SelectionData v2)
        {
            return IsLessIntern(v1, v2);
        }

        static public bool operator >(SelectionData v1, SelectionData v2)
        {
            return IsLessIntern(v2, v1);
        }

        static public bool operator ==(SelectionData v1, SelectionData v2)
        {
            return IsEqualIntern(v1, v2);
        }

        static public bool operator !=(SelectionData v1, SelectionData v2)
        {
            return !IsEqualIntern(v1, v2);
        }
    }
}
