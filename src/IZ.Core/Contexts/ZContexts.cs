using System;
using System.Security.Claims;
using IZ.Core.Auth;
using Serilog;

namespace IZ.Core.Contexts;

/// <summary>Helpers over a context: its caller, and logging.</summary>
public static class ZContexts
{
    public static void Information(ILogger log, string template, params object?[] values) => log.Information(template, values);

    public static void Debug(ILogger log, string template, params object?[] values) => log.Debug(template, values);

    public static void Warning(ILogger log, string template, params object?[] values) => log.Warning(template, values);

    public static void Warning(ILogger log, Exception error, string template, params object?[] values) => log.Warning(error, template, values);

    public static void Error(ILogger log, Exception error, string template, params object?[] values) => log.Error(error, template, values);

    /// <summary>The signed-in account's id, or null.</summary>
    public static string? CurrentUserId(IZContext context) =>
        context.CurrentIdentity?.Principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

    public static bool IsLoggedIn(IZContext context) => CurrentUserId(context) != null;

    /// <summary>The signed-in account's role; <see cref="ZUserRole.Visitor"/> when nobody is signed in.</summary>
    public static ZUserRole CurrentUserRole(IZContext context) =>
        Enum.TryParse(context.CurrentIdentity?.Principal.FindFirst(ClaimTypes.Role)?.Value, out ZUserRole role) && IsLoggedIn(context)
            ? role
            : ZUserRole.Visitor;

    /// <summary>The account a call acts for: the caller's own, or, for an administrator, the one named.</summary>
    public static string CheckCurrentUserId(IZContext context, string? userId)
    {
        string current = CurrentUserId(context) ?? throw new UnauthorizedAccessException("Sign in first.");
        if (userId != null && userId != current && CurrentUserRole(context) < ZUserRole.Admin)
            throw new UnauthorizedAccessException($"Only an administrator may act for user {userId}.");
        return userId ?? current;
    }

    /// <summary>Builds API class <typeparamref name="T"/> on the context.</summary>
    public static T BeginRequest<T>(IZContext context) => context.BeginRequest<T>();
}
