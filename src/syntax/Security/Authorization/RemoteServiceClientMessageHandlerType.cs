/*
 * Lists the kinds of message handler a remote service client uses.
 */
namespace syntax.Security.Authorization
{
    public enum RemoteServiceClientMessageHandlerType
    {
        None,
        HttpMessageHandler,
        BasicAuthHandler,
        TokenService,
    }
}
