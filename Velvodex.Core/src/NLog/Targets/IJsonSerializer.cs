/*
 * Contract that turns any object into a JSON string through one method.
 */
namespace NLog.Targets
{
    public interface IJsonSerializer
    {
        string SerializeObject(object value);
    }
}
