/*
 * Extension methods that await an Azure SDK operation and turn a non-success HTTP status into an
 * AzureApiException, carrying the caller's message and the raw response body. The untyped overload
 * only checks the status, while the generic one returns the deserialized Body on success. Both use
 * a private HandleAsync that builds the exception through a factory, so an exception object is
 * created only on failure.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Azure.Exceptions;
using Microsoft.Rest.Azure;

namespace SOLVOTOR.CalvaVex.Environment.Management.Azure;

internal static class ResponseHandler
{
    public static async Task OrThrow(this Task<AzureOperationResponse> azureOperationTask, string exceptionMessage)
    {
        var response = await azureOperationTask;
        await HandleAsync(response, () => new AzureApiException(exceptionMessage));
    }

    private static async Task HandleAsync(
        AzureOperationResponse response,
        Func<AzureApiException> exceptionGenerator)
    {
        // Success is judged only by the HTTP status code of the underlying response.
        if (response.Response.IsSuccessStatusCode)
        {
            return;
        }

        var azureDeployException = exceptionGenerator();
        // The body is read before throwing so that the service's error text reaches callers
        // through AzureResponse.
        azureDeployException.AzureResponse = await response.Response.Content.ReadAsStringAsync();

        throw azureDeployException;
    }

    public static async Task<T> OrThrow<T>(this Task<AzureOperationResponse<T>> azureOperationTask, string exceptionMessage)
    {
        var response = await azureOperationTask;
        return await HandleAsync(response, () => new AzureApiException(exceptionMessage));
    }

    private static async Task<T> HandleAsync<T>(
        AzureOperationResponse<T> response,
        Func<AzureApiException> exceptionGenerator)
    {
        // As in the untyped version, only the status code decides, and Body is returned as the SDK
        // produced it.
        if (response.Response.IsSuccessStatusCode)
        {
            return response.Body;
        }

        var azureDeployException = exceptionGenerator();
        azureDeployException.AzureResponse = await response.Response.Content.ReadAsStringAsync();

        throw azureDeployException;
    }
}
