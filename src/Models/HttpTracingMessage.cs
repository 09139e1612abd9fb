/*
 * Holds a traced HTTP call's request, its response and any error message.
 */
using Melnoren.Models;

namespace Melnoren.Http.Models;

internal class HttpTracingMessage<TRequest, TResponse>
{
    public TRequest Request { get; set; }

    public TResponse Response { get; set; }

    public MessageResponse? Exception { get; set; }

}
