using System;

namespace EBD_Ixvito.Services;

/// <summary>
/// Exceção de API que preserva o status HTTP para que o caller possa
/// distinguir "recurso ausente" (404) de "precisa reautenticar" (401/403).
/// </summary>
public class ApiException : Exception
{
    public int StatusCode { get; }

    /// <summary>
    /// statusCode is kept as given. Callers compare it to tell 404 apart from 401/403.
    /// </summary>
    public ApiException(string message, int statusCode, Exception innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }
}
