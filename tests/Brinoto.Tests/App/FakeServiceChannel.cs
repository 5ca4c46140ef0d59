using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brinoto.App.Services;
using Brinoto.Contracts.Transport;

namespace Brinoto.Tests.App;

/// <summary>Answers each method from a table, records what was sent and pushes events as the service does.</summary>
internal sealed class FakeServiceChannel : IServiceChannel
{
    private readonly Dictionary<string, Func<object, object>> _answers = new Dictionary<string, Func<object, object>>();

    public List<KeyValuePair<string, object>> Calls { get; } = new List<KeyValuePair<string, object>>();

    public ServiceLinkState LinkState { get; set; } = ServiceLinkState.Connected;

    public event EventHandler LinkStateChanged { add { } remove { } }

    public event EventHandler<ServiceEventArgs> ServiceEvent;

    public void RetryNow()
    {
    }

    /// <summary>An answer that is an <see cref="ErrorInfo"/> is returned as the call's failure.</summary>
    public FakeServiceChannel On(string method, Func<object, object> answer)
    {
        _answers[method] = answer;
        return this;
    }

    /// <summary>Pushes a payload on a topic, serialized as the service publishes it.</summary>
    public void Raise(string topic, object payload)
    {
        ServiceEvent?.Invoke(this, new ServiceEventArgs(topic, IpcJson.Serialize(payload)));
    }

    public object Sent(string method)
    {
        return Calls.FindLast(call => call.Key == method).Value;
    }

    public int Count(string method)
    {
        return Calls.FindAll(call => call.Key == method).Count;
    }

    public Task<ServiceCallResult<T>> CallAsync<T>(string method, object payload = null, TimeSpan? timeout = null)
        where T : class
    {
        Calls.Add(new KeyValuePair<string, object>(method, payload));
        Func<object, object> answer;
        if (!_answers.TryGetValue(method, out answer))
        {
            return Task.FromResult(ServiceCallResult<T>.Failure(ErrorInfo.Unavailable()));
        }
        object value = answer(payload);
        return Task.FromResult(value is ErrorInfo error
            ? ServiceCallResult<T>.Failure(error)
            : ServiceCallResult<T>.Success((T)value));
    }
}
