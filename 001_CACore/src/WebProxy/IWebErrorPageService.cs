/*
 * Declares a single-instance service that builds error output: either a full response as bytes
 * with a status code, or page text that can use a dark theme.
 */
using Axis.Core.DependencyInjection;

namespace CA.Core.WebProxy;

[SingleInstance]
public interface IWebErrorPageService
{
    byte[] GenerateErrorResponse(string statusCode, string header, string message);
    string GenerateErrorPage(string header, string message, bool useDarkTheme);
}
