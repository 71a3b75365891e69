// Stand-in for System.Management.ManagementException (WMI errors).
namespace System.Management
{
    /// <summary>
    /// Thrown for a query this stand-in cannot answer and for a property that has no value.
    /// </summary>
    [Serializable]
    public class ManagementException : SystemException
    {
        public ManagementException()
        {
        }

        public ManagementException(string message) : base(message)
        {
        }

        public ManagementException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
