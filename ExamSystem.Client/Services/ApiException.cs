using System.Net;

namespace ExamSystem.Client.Services;

/// <summary>A refusal from the exam server: its status, its error code if it sent one, and its wording.</summary>
public sealed class ApiException(HttpStatusCode status, string message, string? code = null) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;

    public string? Code { get; } = code;
}
