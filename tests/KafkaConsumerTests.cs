/*
 * Checks KafkaConsumer against an in-process mock Kafka cluster. Three messages produced to
 * partition 0 must arrive in offset order with their keys and values. A second consumer in the
 * same group, with auto-commit off, must start after the last committed message.
 */
using Confluent.Kafka;
using Sphecidae.Core.Kafka;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class KafkaConsumerTests
{
    const string Topic = "garmetia.distribute.webaccount.1";

    [Fact]
    public void DeliversInOrderAndResumesAfterTheLastCommit()
    {
        using IProducer<string, string> producer = new ProducerBuilder<string, string>(
            new ProducerConfig { BootstrapServers = "" }.Concat(new[] { KeyValuePair.Create("test.mock.num.brokers", "1") })).Build();
        using IAdminClient admin = new DependentAdminClientBuilder(producer.Handle).Build();
        // The mock cluster's brokers are read from metadata and handed to KafkaConsumer as
        // host:port strings.
        string[] brokers = admin.GetMetadata(TimeSpan.FromSeconds(10)).Brokers.Select(b => b.Host + ":" + b.Port).ToArray();

        admin.GetMetadata(Topic, TimeSpan.FromSeconds(10));
        var first = new BlockingCollection<KafkaResult>();
        Listen(brokers, first);
        for (int i = 0; i < 3; i++)
        {
            producer.Produce(new TopicPartition(Topic, 0), new Message<string, string> { Key = "k" + i, Value = "m" + i });
        }
        producer.Flush(TimeSpan.FromSeconds(10));
        for (int i = 0; i < 3; i++)
        {
            Assert.True(first.TryTake(out KafkaResult result, TimeSpan.FromSeconds(30)));
            Assert.Equal(i, result.Offset);
            Assert.Equal("k" + i, result.Key);
            Assert.Equal("m" + i, result.Message);
            if (i == 0)
            {
                // Only offset 0 is committed, so the group's stored position is 1 and offsets 1
                // and 2 stay uncommitted.
                result.Commit();
            }
        }

        var second = new BlockingCollection<KafkaResult>();
        Listen(brokers, second);
        Assert.True(second.TryTake(out KafkaResult again, TimeSpan.FromSeconds(30)));
        // Offset 1 is the first message after the commit, so the new consumer starts there rather
        // than at 0 or 3.
        Assert.Equal(1, again.Offset);
    }

    private static void Listen(string[] brokers, BlockingCollection<KafkaResult> received)
    {
        KafkaConsumer consumer = new KafkaConsumer("group1", brokers) { EnableAutoCommit = false };
        // The task must finish within 30 seconds, before any message is produced, and each message
        // then arrives through received.Add.
        Assert.True(consumer.ListenAsync(new[] { new KafkaSubscriber { Topic = Topic, Partition = 0 } }, received.Add)
            .Wait(TimeSpan.FromSeconds(30)));
    }
}
