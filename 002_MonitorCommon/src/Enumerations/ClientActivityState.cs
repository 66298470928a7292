/*
 * Three client activity levels; Normal comes first, so it is the zero and default value.
 */
namespace Monitor.Common.Enumerations
{
    public enum ClientActivityState
    {
        Normal,
        High,
        Low
    }
}
