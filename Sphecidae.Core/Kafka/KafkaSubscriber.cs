/*
 * Names one topic and partition to assign; partitions are never discovered, so each one must be
 * listed.
 */
namespace Sphecidae.Core.Kafka
{
    /// <summary>
    /// 订阅的topic和partition
    /// </summary>
    public class KafkaSubscriber
    {
        public string Topic { get; set; }
        public int Partition { get; set; }
    }
}
