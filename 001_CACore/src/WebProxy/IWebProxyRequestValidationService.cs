/*
 * Validates a raw request given as bytes. The method returns nothing, so a rejection can only show
 * up as an exception or a side effect.
 */
using Axis.Core.DependencyInjection;

namespace CA.Core.WebProxy;

[SingleInstance]
public interface IWebProxyRequestValidationService
{
    void ValidateRequest(byte[] request);
}
