using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

namespace VelbeTec.Sdk.Rpc;

/// <summary>Marks a server method as the handler of the RPC named <paramref name="name"/>.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class RpcAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>A handler's typed failure: returned (not thrown), it answers status "error" with <see cref="Error"/>.</summary>
public sealed record RpcFailure(string Error);

/// <summary>The request's payload cannot be bound to the handler's payload parameter.</summary>
public sealed class RpcBindException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// The <see cref="RpcAttribute"/> methods of one server type. A handler may take the
/// <see cref="RpcRequestContext"/>, a <see cref="CancellationToken"/> and at most one payload parameter,
/// bound from the Base64 payload read as JSON; Task and ValueTask results are awaited.
/// </summary>
internal sealed class RpcDispatcher
{
    private static readonly ConcurrentDictionary<Type, RpcDispatcher> Cache = new();
    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, MethodInfo> _methods = new(StringComparer.Ordinal);

    private RpcDispatcher(Type serverType)
    {
        foreach (var method in serverType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (method.GetCustomAttribute<RpcAttribute>() is not { } rpc) continue;
            if (method.GetParameters().Count(p => !IsContextParameter(p.ParameterType)) > 1)
                throw new InvalidOperationException($"RPC method {method.Name} takes more than one payload parameter.");
            if (!_methods.TryAdd(rpc.Name, method))
                throw new InvalidOperationException($"RPC name '{rpc.Name}' is bound to more than one method of {serverType.Name}.");
        }
    }

    public static RpcDispatcher For(Type serverType) => Cache.GetOrAdd(serverType, static t => new RpcDispatcher(t));

    public bool HasMethod(string name) => _methods.ContainsKey(name);

    public async Task<object?> DispatchAsync(object server, RpcRequestContext request, CancellationToken ct)
    {
        var method = _methods[request.MethodName];
        var args = method.GetParameters()
            .Select(p => p.ParameterType == typeof(RpcRequestContext) ? request
                : p.ParameterType == typeof(CancellationToken) ? ct
                : BindPayload(request.PayloadBase64, p.ParameterType))
            .ToArray();
        var returned = method.Invoke(server, BindingFlags.DoNotWrapExceptions, null, args, null);

        var returnType = method.ReturnType;
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(ValueTask<>))
            returned = returnType.GetMethod(nameof(ValueTask<int>.AsTask))!.Invoke(returned, null);
        else if (returned is ValueTask valueTask)
            returned = valueTask.AsTask();
        if (returned is not Task task) return returned;

        await task;
        // Only a Task<T> carries a result; a plain Task's runtime type may still expose one, so the declared type decides.
        return task.GetType().IsGenericType && returnType != typeof(Task) && returnType != typeof(ValueTask)
            ? task.GetType().GetProperty(nameof(Task<int>.Result))!.GetValue(task)
            : null;
    }

    private static bool IsContextParameter(Type type) => type == typeof(RpcRequestContext) || type == typeof(CancellationToken);

    private static object? BindPayload(string? payloadBase64, Type type)
    {
        if (string.IsNullOrEmpty(payloadBase64))
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        byte[] json;
        try { json = Convert.FromBase64String(payloadBase64); }
        catch (FormatException e) { throw new RpcBindException("payload_base64 is not valid Base64", e); }
        try { return JsonSerializer.Deserialize(json, type, PayloadJson); }
        catch (JsonException e) { throw new RpcBindException($"payload does not bind to {type.Name}: {e.Message}", e); }
    }
}
