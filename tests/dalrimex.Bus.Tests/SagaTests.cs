/*
 * Exercises the saga state machine base, its step activities and SagaBusContext against Postgres,
 * Redis, an in-memory distributed cache and the MassTransit test harness. SyncMachine chains four
 * response steps across segments "A" and "B"; PagesResponder answers each Get command with a set
 * number of paged responses, and KeepActivity collects their data. Tests publish StartSync or
 * responses directly, then poll the stored saga, its steps and pages through Saga until a
 * condition holds. A step lock held in Redis, or set as a distributed cache key, makes the step
 * fault with a "locked" message until it is released. SagaBusContext.Instance is one shared
 * object, initialized again by each test that uses it.
 */
using System.Collections.Concurrent;
using System.Reflection;
using dalrimex.Bus.Saga;
using dalrimex.Bus.Saga.Activities;
using dalrimex.Bus.Saga.Contracts;
using dalrimex.Bus.Saga.Helpers;
using dalrimex.Bus.Saga.Persistence;
using dalrimex.Bus.Saga.Services;
using MassTransit;
using MassTransit.Testing;
using Medallion.Threading.Redis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using SagaState = dalrimex.Bus.Saga.Persistence.Base.SagaState;

namespace dalrimex.Bus.Tests;

/// <summary>
/// CorrelatedByGuid lets the publisher set the saga's correlation id directly on the start message.
/// </summary>
public record StartSync : CorrelatedByGuid;
public record GetFirst;
public record GetSecond;
public record GetThird;
public record GetFinal;
public record FirstResponse : EntityResponseGetAllBase<string>;
public record SecondResponse : EntityResponseGetAllBase<string>;
public record ThirdResponse : EntityResponseGetAllBase<string>;
public record FinalResponse : EntityResponseGetAllBase<string>;

/// <summary>Answers a command with <see cref="Pages"/> responses, as a get-all responder does.</summary>
public class PagesResponder<TCommand, TResponse> : IConsumer<TCommand>
    where TCommand : class
    where TResponse : EntityResponseGetAllBase<string>, new()
{
    /// <summary>
    /// A static in a generic class exists once per closed type, so each command and response pair
    /// keeps its own page count; StartSync sets only the one for GetFirst.
    /// </summary>
    public static int Pages { get; set; } = 1;

    public async Task Consume(ConsumeContext<TCommand> context)
    {
        foreach (var page in Enumerable.Range(1, Pages))
        {
            // The command must carry a correlation id, or Value throws; each page holds one string
            // such as "FirstResponse 2".
            var response = new TResponse { CorrelationId = context.CorrelationId!.Value, Data = [$"{typeof(TResponse).Name} {page}"] };
            await context.Publish(response, c =>
            {
                // The saga steps are expected to record these headers as page number and
                // MessageTotal.
                c.Headers.Set("page", page);
                c.Headers.Set("messageTotal", Pages);
            });
        }
    }
}

public class KeepActivity<TResponse> : ActivityBase<SagaState, TResponse>
    where TResponse : EntityResponseGetAllBase<string>
{
    /// <summary>
    /// One bag per response type, shared across tests, so a test clears the bag it checks.
    /// </summary>
    public static readonly ConcurrentBag<string> Received = [];

    public override Task Execute(BehaviorContext<SagaState, TResponse> context, IBehavior<SagaState, TResponse> next)
    {
        foreach (var item in context.Message.Data) Received.Add(item);
        // Collects the page's data before handing on to the base activity.
        return base.Execute(context, next);
    }
}

public class SyncMachine : SagaStateMachineBase
{
    /// <summary>
    /// The synchronization test expects this wiring to publish GetSecond, GetThird and GetFinal in
    /// turn with the saga's correlation id, record four steps in order and end in the Final state
    /// once segment "B" finishes.
    /// </summary>
    public SyncMachine(SagaBusContext sagaBusContext) : base(sagaBusContext)
    {
        Initially(WhenInitial(Started, First, "A"));
        During(First, WhenEntitiesFirst<FirstResponse, string, KeepActivity<FirstResponse>, GetSecond>(FirstReceived, "A", Second));
        During(Second, WhenEntities<SecondResponse, string, KeepActivity<SecondResponse>, GetThird>(SecondReceived, Third));
        During(Third, WhenEntitiesLast<ThirdResponse, string, KeepActivity<ThirdResponse>>(ThirdReceived, "A", First, "B", Last));
        During(Last, WhenEntitiesFinal<FinalResponse, string, KeepActivity<FinalResponse>>(FinalReceived, "B", Last));
    }

    public State First { get; private set; } = null!;
    public State Second { get; private set; } = null!;
    public State Third { get; private set; } = null!;
    public State Last { get; private set; } = null!;
    public Event<StartSync> Started { get; private set; } = null!;
    public Event<FirstResponse> FirstReceived { get; private set; } = null!;
    public Event<SecondResponse> SecondReceived { get; private set; } = null!;
    public Event<ThirdResponse> ThirdReceived { get; private set; } = null!;
    public Event<FinalResponse> FinalReceived { get; private set; } = null!;
}

/// <summary>A caller's own state machine on the cache-locked step activities of the other versions.</summary>
public class CacheLockedMachine : MassTransitStateMachine<SagaState>
{
    public CacheLockedMachine()
    {
        // Stores the state name in SagaState.CurrentState, which the tests read back.
        InstanceState(x => x.CurrentState);
        // Received is accepted both in Initial and in Receiving, so the first page creates the
        // saga and later pages reach the same instance; FinalReceived has no transition. The
        // ThirdResponse activities take the saga type as a type argument and the FinalResponse
        // ones do not, so the test covers both forms.
        During(Initial, Receiving, When(Received)
            .Activity(x => x.OfType<SetSagaMessageReceivedActivity<SagaState, ThirdResponse>>())
            .Activity(x => x.OfType<SetSagaStepEndTimeActivity<SagaState, ThirdResponse>>())
            .TransitionTo(Receiving), When(FinalReceived)
            .Activity(x => x.OfType<SetSagaMessageReceivedActivity<FinalResponse>>())
            .Activity(x => x.OfType<SetSagaStepEndTimeActivity<FinalResponse>>()));
    }

    /// <summary>
    /// MassTransit fills the declared State and Event properties when the machine is built, so the
    /// null! initializers are replaced.
    /// </summary>
    public State Receiving { get; private set; } = null!;
    public Event<ThirdResponse> Received { get; private set; } = null!;
    public Event<FinalResponse> FinalReceived { get; private set; } = null!;
}

public class SagaTests
{
    /// <summary>
    /// The test assembly itself, used as the assembly key in the segment maps.
    /// </summary>
    private static readonly Assembly Responses = typeof(FirstResponse).Assembly;

    /// <summary>
    /// Builds a container with scope validation, creates the saga schema if missing and starts the
    /// harness; the caller disposes the provider. AddDistributedMemoryCache supplies the
    /// IDistributedCache the cache-locked test writes to.
    /// </summary>
    private static async Task<(ServiceProvider, ITestHarness)> Start(Action<IBusRegistrationConfigurator> configure)
    {
        var provider = new ServiceCollection()
            .AddDbContext<SagaDbContext>(o => o.UseNpgsql(Settings.Postgres))
            .AddSagaServices(o => o.ConnectionMultiplexerFactory = _ => ConnectionMultiplexer.Connect(Settings.Redis))
            .AddDistributedMemoryCache()
            .AddMassTransitTestHarness(configure)
            .BuildServiceProvider(true);
        await using (var scope = provider.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<SagaDbContext>().Database.EnsureCreatedAsync();
        var harness = provider.GetTestHarness();
        await harness.Start();
        return (provider, harness);
    }

    /// <summary>
    /// Sets the first step's page count and the segment maps, "A" to GetFirst and "B" to GetFinal,
    /// then registers SyncMachine and a responder for each Get command.
    /// </summary>
    private static Task<(ServiceProvider, ITestHarness)> StartSync(int firstPages)
    {
        PagesResponder<GetFirst, FirstResponse>.Pages = firstPages;
        SagaBusContext.Instance.Init(typeof(SagaState), new()
        {
            ["A"] = new() { [Responses] = new GetFirst() },
            ["B"] = new() { [Responses] = new GetFinal() }
        });
        return Start(x =>
        {
            // ConcurrentMessageLimit = 1 makes the saga endpoint handle one message at a time, so
            // the pages of a step are processed one after another; the in-memory outbox holds the
            // saga's publishes until its message is handled.
            x.AddSagaStateMachine<SyncMachine, SagaState>((context, saga) => saga.UseInMemoryOutbox(context))
                .Endpoint(e => e.ConcurrentMessageLimit = 1)
                .EntityFrameworkRepository(r => r.ExistingDbContext<SagaDbContext>());
            x.AddConsumer<PagesResponder<GetFirst, FirstResponse>>();
            x.AddConsumer<PagesResponder<GetSecond, SecondResponse>>();
            x.AddConsumer<PagesResponder<GetThird, ThirdResponse>>();
            x.AddConsumer<PagesResponder<GetFinal, FinalResponse>>();
        });
    }

    /// <summary>
    /// Walks to the innermost exception of the fault's first entry, where the lock message is
    /// expected.
    /// </summary>
    private static string Cause<T>(IPublishedMessage<Fault<T>> fault) where T : class
    {
        var exception = fault.Context.Message.Exceptions[0];
        while (exception.InnerException is not null) exception = exception.InnerException;
        return exception.Message;
    }

    /// <summary>The saga as stored, once <paramref name="done"/> holds for it or 20 seconds have passed.</summary>
    private static async Task<SagaState> Saga(IServiceProvider provider, Guid correlationId, Func<SagaState, bool>? done = null)
    {
        // A new scope and AsNoTracking on each attempt, so every read sees the rows as currently
        // stored rather than entities cached by an earlier read.
        for (var attempt = 0; ; attempt++, await Task.Delay(100))
        {
            using var scope = provider.CreateScope();
            var saga = await scope.ServiceProvider.GetRequiredService<SagaDbContext>().SynchroSagaStates.AsNoTracking()
                .Include(x => x.Steps).ThenInclude(x => x.Pages).SingleOrDefaultAsync(x => x.CorrelationId == correlationId);
            // && binds tighter than ||, so this returns once the saga exists and done holds, or on
            // attempt 200 with whatever was read.
            if (saga is not null && (done is null || done(saga)) || attempt == 200) return saga!;
        }
    }

    [Fact]
    public async Task Synchronization_runs_every_segment_and_records_each_step()
    {
        var (provider, harness) = await StartSync(firstPages: 3);
        await using var _ = provider;
        // The bag is static, so pages left from an earlier run would break the exact comparison
        // below.
        KeepActivity<FirstResponse>.Received.Clear();

        var correlationId = NewId.NextGuid();
        await harness.Bus.Publish(new StartSync { CorrelationId = correlationId });
        // Waits until the saga's EndTime is set, which the test takes as the whole chain having
        // finished.
        var saga = await Saga(provider, correlationId, x => x.EndTime is not null);

        Assert.Equal("Final", saga.CurrentState);
        var steps = saga.Steps.OrderBy(x => x.Order).ToList();
        Assert.Equal(["FirstResponse", "SecondResponse", "ThirdResponse", "FinalResponse"], steps.Select(x => x.Name));
        Assert.Equal([1, 2, 3, 4], steps.Select(x => x.Order));
        // MessageTotal comes from the responders' headers: 3 for the first step, 1 for each other.
        Assert.Equal([3, 1, 1, 1], steps.Select(x => x.MessageTotal));
        Assert.All(steps, step => Assert.NotNull(step.EndTime));
        // Recorded pages are expected to be removed once a step ends.
        Assert.All(steps, step => Assert.Empty(step.Pages));
        Assert.Equal(["FirstResponse 1", "FirstResponse 2", "FirstResponse 3"], KeepActivity<FirstResponse>.Received.Order());
        // Each next command must have been published with the saga's correlation id.
        foreach (var next in new[] { typeof(GetSecond), typeof(GetThird), typeof(GetFinal) })
            Assert.Contains(harness.Published.Select(x => x.MessageType == next), x => x.Context.CorrelationId == correlationId);
        // Finishing the last segment is expected to leave the test assembly no longer
        // synchronizing.
        Assert.False(SagaBusContext.Instance.IsSynchroRunning(Responses));
    }

    [Fact]
    public async Task A_page_that_found_its_step_locked_records_nothing_and_ends_the_step_when_delivered_again()
    {
        var (provider, harness) = await StartSync(firstPages: 1);
        await using var _ = provider;
        var correlationId = NewId.NextGuid();
        var redis = await ConnectionMultiplexer.ConnectAsync(Settings.Redis);
        // Takes the first step's Redis lock before the saga starts, so its first page finds the
        // lock held; TryAcquireAsync returns null if the lock could not be taken.
        var held = await new RedisDistributedLock($"{correlationId}:FirstResponse-lock", redis.GetDatabase()).TryAcquireAsync();

        await harness.Bus.Publish(new StartSync { CorrelationId = correlationId });

        Assert.True(await harness.Published.Any<Fault<FirstResponse>>());
        // The fault's innermost message names the locked step key.
        Assert.Equal($"Saga message {correlationId}:FirstResponse is locked.", Cause(harness.Published.Select<Fault<FirstResponse>>().Single()));
        // The refused page recorded no step.
        Assert.Empty((await Saga(provider, correlationId)).Steps);

        // Releasing the lock and publishing the same page again, marked 1 of 1, is expected to
        // finish the step and the saga.
        await held!.DisposeAsync();
        await harness.Bus.Publish(new FirstResponse { CorrelationId = correlationId, Data = ["FirstResponse 1"] }, c =>
        {
            c.Headers.Set("page", 1);
            c.Headers.Set("messageTotal", 1);
        });
        var saga = await Saga(provider, correlationId, x => x.EndTime is not null);
        Assert.Equal("Final", saga.CurrentState);
        Assert.NotNull(saga.Steps.Single(x => x.Name == "FirstResponse").EndTime);
    }

    [Fact]
    public async Task Cache_locked_activities_refuse_while_the_key_is_set_and_record_the_page_once_it_is_removed()
    {
        var (provider, harness) = await Start(x => x.AddSagaStateMachine<CacheLockedMachine, SagaState>()
            .EntityFrameworkRepository(r => r.ExistingDbContext<SagaDbContext>()));
        await using var _ = provider;
        var correlationId = NewId.NextGuid();
        var cache = provider.GetRequiredService<IDistributedCache>();
        // Publishes one page of a two-page ThirdResponse for this saga, with no data.
        Task Page(int page) => harness.Bus.Publish(new ThirdResponse { CorrelationId = correlationId }, c =>
        {
            c.Headers.Set("page", page);
            c.Headers.Set("messageTotal", 2);
        });
        // Queries Step rows directly, so it works whether or not the saga row exists.
        async Task<bool> Recorded(string step)
        {
            await using var scope = provider.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<SagaDbContext>().Set<Step>()
                .AnyAsync(x => x.CorrelationId == correlationId && x.Name == step);
        }

        // While this cache key exists, the ThirdResponse step activities are expected to refuse
        // the page.
        await cache.SetStringAsync($"{correlationId}:ThirdResponse", "locked");
        await Page(1);
        Assert.True(await harness.Published.Any<Fault<ThirdResponse>>());
        Assert.Equal($"Saga message {correlationId}:ThirdResponse is locked.", Cause(harness.Published.Select<Fault<ThirdResponse>>().Single()));
        Assert.False(await Recorded("ThirdResponse"));

        // With the key gone, resending page 1 creates the step as order 1 of a two-page step,
        // records page 1 and leaves EndTime empty.
        await cache.RemoveAsync($"{correlationId}:ThirdResponse");
        await Page(1);
        var step = (await Saga(provider, correlationId)).Steps.Single();
        Assert.Equal((1, 2, null), (step.Order, step.MessageTotal, step.EndTime));
        Assert.Equal([1], step.Pages.Select(x => x.PageNumber));
        // The second page completes the step: EndTime is set and its recorded pages are cleared.
        await Page(2);
        step = (await Saga(provider, correlationId, x => x.Steps.Single().EndTime is not null)).Steps.Single();
        Assert.NotNull(step.EndTime);
        Assert.Empty(step.Pages);

        await cache.SetStringAsync($"{correlationId}:FinalResponse", "locked");
        await harness.Bus.Publish(new FinalResponse { CorrelationId = correlationId });
        for (var i = 0; i < 100 && !harness.Published.Select<Fault<FinalResponse>>().Any(); i++) await Task.Delay(100);
        Assert.Equal($"Saga message {correlationId}:FinalResponse is locked.", Cause(harness.Published.Select<Fault<FinalResponse>>().Single()));
        Assert.False(await Recorded("FinalResponse"));
        await cache.RemoveAsync($"{correlationId}:FinalResponse");
        await harness.Bus.Publish(new FinalResponse { CorrelationId = correlationId });
        // Waits for the FinalResponse step specifically, as the ThirdResponse step already has an
        // end time.
        step = (await Saga(provider, correlationId, x => x.Steps.Any(s => s.Name == "FinalResponse" && s.EndTime is not null)))
            .Steps.Single(x => x.Name == "FinalResponse");
        // Published with no page headers, the final response is still expected to record a
        // MessageTotal of 1, as the second step.
        Assert.Equal((2, 1), (step.Order, step.MessageTotal));
        Assert.Empty(step.Pages);
    }

    [Fact]
    public void Bus_context_tracks_running_and_completed_assemblies_per_segment()
    {
        // The shared singleton; each call here passes typeof(SagaTests), the key given to Init,
        // apart from IsSynchroRunning, which takes only an assembly.
        var context = SagaBusContext.Instance;
        var (tests, library) = (typeof(SagaTests).Assembly, typeof(SagaBusContext).Assembly);
        var segments = new Dictionary<string, Dictionary<Assembly, object>>
        {
            ["A"] = new() { [tests] = new GetFirst(), [library] = new GetSecond() },
            ["B"] = new() { [tests] = new GetFinal() }
        };
        context.Init(typeof(SagaTests), segments);
        // Assemblies are listed in the order the segment map declared them.
        Assert.Equal([tests, library], context.NotCompleted(typeof(SagaTests), "A"));

        context.Run(typeof(SagaTests), "A", library);
        Assert.True(context.IsSynchroRunning(library));
        Assert.False(context.IsSynchroRunning(tests));

        // Stop moves the assembly from running to completed within segment "A" only; segment "B"
        // stays empty.
        context.Stop(typeof(SagaTests), "A", library);
        Assert.False(context.IsSynchroRunning(library));
        Assert.Equal([tests], context.NotCompleted(typeof(SagaTests), "A"));
        Assert.Equal([library], context.Completed(typeof(SagaTests), "A"));
        Assert.Empty(context.Completed(typeof(SagaTests), "B"));

        // Initializing again with the same key clears the completed record.
        context.Init(typeof(SagaTests), segments);
        Assert.Empty(context.Completed(typeof(SagaTests), "A"));
        // An undeclared segment name throws rather than being created.
        Assert.Throws<KeyNotFoundException>(() => context.Run(typeof(SagaTests), "C", tests));
    }
}
