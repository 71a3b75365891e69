namespace WebAgent.View
{
    /// <summary>
    /// Wraps a list so that the page receives a JSON object with the list under "List".
    /// </summary>
    public class SimpleJsonListWrapper<T>
    {
        public SimpleJsonListWrapper(T list)
        {
            List = list;
        }

        public T List { get; private set; }
    }
}
