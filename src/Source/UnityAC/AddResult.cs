namespace UnityAC
{
    internal enum AddResult
    {
        Added,
        Duplicate,
        Failed
    }
}
