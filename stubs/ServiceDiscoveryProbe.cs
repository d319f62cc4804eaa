// 代役: Makaretu.Dns の ServiceDiscovery.Probe 拡張。配布されている 0.27.0 には無いため、
// その MulticastService でインスタンス名を問い合わせ、他のホストが答えるかを実際に確かめる。
namespace Makaretu.Dns
{
    public static class ServiceDiscoveryProbe
    {
        const int PROBE_WAIT_MS = 1000;

        /// <summary>
        /// 他のホストがこのインスタンス名で答えたら true（名前の衝突）。
        /// </summary>
        public static bool Probe(this ServiceDiscovery discovery, ServiceProfile profile)
        {
            bool isConflict = false;
            void OnAnswer(object? sender, MessageEventArgs e)
            {
                if (e.Message.Answers.Any(r => r.Name == profile.FullyQualifiedName))
                {
                    isConflict = true;
                }
            }

            discovery.Mdns.AnswerReceived += OnAnswer;
            try
            {
                discovery.Mdns.SendQuery(profile.FullyQualifiedName, DnsClass.IN, DnsType.ANY);
                Thread.Sleep(PROBE_WAIT_MS);
            }
            finally
            {
                discovery.Mdns.AnswerReceived -= OnAnswer;
            }
            return isConflict;
        }
    }
}
