/*
 * Tests two bus settings of the library. UseKey4BusConverters must let a message whose members are
 * OneOf unions of a string or a list cross the in-memory bus intact, null strings included.
 * ApplyKey4License must make bus configuration fail with a ConfigurationException.
 */
using dalrimex.Bus.Configurations;
using MassTransit;
using MassTransit.Testing;
using Microsoft.Extensions.DependencyInjection;
using OneOf;

namespace dalrimex.Bus.Tests;

public record Selection(OneOf<string, List<Guid>> Ids, OneOf<string, List<string>> Names);

public class ConfigurationTests
{
    [Fact]
    public async Task Converters_carry_a_string_a_list_or_null_across_the_bus()
    {
        await using var provider = new ServiceCollection()
            .AddMassTransitTestHarness(x =>
            {
                x.AddHandler<Selection>((Selection _) => Task.CompletedTask);
                x.UsingInMemory((context, bus) =>
            {
                bus.UseKey4BusConverters();
                bus.ConfigureEndpoints(context);
            });
            })
            .BuildServiceProvider(true);
        var harness = provider.GetTestHarness();
        await harness.Start();
        var id = Guid.NewGuid();

        await harness.Bus.Publish(new Selection(new List<Guid> { id }, "all"));
        await harness.Bus.Publish(new Selection("all", new List<string> { "a", "b" }));
        // A default OneOf holds its first case with a null value, so this message checks that null
        // strings survive the converters.
        await harness.Bus.Publish(new Selection(default, default));

        // These awaited checks wait for the second and third messages to be consumed before the
        // synchronous Select below counts what has arrived.
        Assert.True(await harness.Consumed.Any<Selection>(x => x.Context.Message.Names.IsT1));
        Assert.True(await harness.Consumed.Any<Selection>(x => x.Context.Message.Ids.IsT0 && x.Context.Message.Ids.AsT0 == null));
        var received = harness.Consumed.Select<Selection>().Select(x => x.Context.Message).ToList();
        Assert.Equal(3, received.Count);
        var ids = received.Single(x => x.Ids.IsT1);
        Assert.Equal([id], ids.Ids.AsT1);
        Assert.Equal("all", ids.Names.AsT0);
        var names = received.Single(x => x.Names.IsT1);
        Assert.Equal("all", names.Ids.AsT0);
        Assert.Equal(["a", "b"], names.Names.AsT1);
        var empty = received.Single(x => x.Ids.IsT0 && x.Names.IsT0);
        Assert.Equal((null, null), (empty.Ids.AsT0, empty.Names.AsT0));
    }

    [Fact]
    public void Bus_refuses_to_be_configured_with_the_licence_it_has()
    {
        // Only the exception type and the word "license" in its message are checked.
        var exception = Assert.Throws<ConfigurationException>(() =>
            MassTransit.Bus.Factory.CreateUsingInMemory(bus => bus.ApplyKey4License()));
        Assert.Contains("license", exception.Message);
    }
}
