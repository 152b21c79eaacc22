/*
 * Reads Kafka messages from explicitly listed topic partitions. Each ListenAsync call builds its
 * own consumer and uses Assign rather than Subscribe, so no group rebalancing ever moves
 * partitions away. A background thread then blocks on Consume forever and calls onMessage once per
 * message, in order, on that thread. With EnableAutoCommit off, nothing is committed unless the
 * handler calls KafkaResult.Commit.
 */
using Confluent.Kafka;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sphecidae.Core.Kafka
{
    /// <summary>
    /// 按topic/partition分配的消费者，逐条按序回调
    /// </summary>
    public class KafkaConsumer
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private readonly string groupId;
        private readonly string[] brokers;

        /// <summary>
        /// Read only when ListenAsync builds the consumer, so it must be set before that call.
        /// </summary>
        public bool EnableAutoCommit { get; set; } = true;

        public KafkaConsumer(string groupId, string[] brokers)
        {
            this.groupId = groupId;
            this.brokers = brokers;
        }

        /// <summary>
        /// 从group已提交的offset（没有则从最早）分配各partition，然后在独立线程上消费。
        /// 返回的Task在分配完成时结束。
        /// </summary>
        public Task ListenAsync(KafkaSubscriber[] subscribers, Action<KafkaResult> onMessage)
        {
            return Task.Run(() =>
            {
                IConsumer<string, string> consumer = new ConsumerBuilder<string, string>(new ConsumerConfig
                {
                    GroupId = groupId,
                    BootstrapServers = string.Join(",", brokers),
                    EnableAutoCommit = EnableAutoCommit,
                    AutoOffsetReset = AutoOffsetReset.Earliest,
                }).Build();
                consumer.Assign(subscribers.Select(s => new TopicPartition(s.Topic, s.Partition)));
                new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            // Only KafkaException is caught and logged; any other exception from
                            // Consume or onMessage ends this thread.
                            onMessage(new KafkaResult(consumer, consumer.Consume()));
                        }
                        catch (KafkaException e)
                        {
                            log.Error(e, "kafka consume 异常");
                        }
                    }
                }) { IsBackground = true }.Start();
            });
        }
    }
}
