/*
 * Declares an abstract TryClassify that subclasses implement, giving a bool and an out isError for
 * an HttpMessage.
 */
namespace Azure.Core
{
    public abstract class ResponseClassificationHandler
    {
        public abstract bool TryClassify(HttpMessage message, out bool isError);
    }
}
