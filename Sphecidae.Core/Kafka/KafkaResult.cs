/*
 * Wraps one consumed message together with its consumer, so a handler can commit exactly that
 * message later.
 */
using Confluent.Kafka;

namespace Sphecidae.Core.Kafka
{
    /// <summary>
    /// 收到的一条消息
    /// </summary>
    public class KafkaResult
    {
        private readonly IConsumer<string, string> consumer;
        private readonly ConsumeResult<string, string> result;

        internal KafkaResult(IConsumer<string, string> consumer, ConsumeResult<string, string> result)
        {
            this.consumer = consumer;
            this.result = result;
        }

        public long Offset => result.Offset.Value;
        public string Key => result.Message.Key;
        public string Message => result.Message.Value;

        /// <summary>
        /// 为group提交这条消息的offset
        /// </summary>
        public void Commit()
        {
            // Confluent commits the offset after this message, e.g. 42 for offset 41, so the group
            // resumes at the next message.
            consumer.Commit(result);
        }
    }
}
