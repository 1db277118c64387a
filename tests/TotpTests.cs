using TalbeLor;
using Xunit;

namespace Tests
{
    public class TotpTests
    {
        [Fact]
        public void CalculateTotpGivesTheRfc6238CodeAtTheServerTime()
        {
            IDS ids = new IDS("http://localhost:1");
            // RFC 6238's SHA-1 key, "12345678901234567890", in Base32; the server sends its time in ms.
            string secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

            ids.requestSelectInfo = new OTPRequestSelectOut { time = 59000 };
            Assert.Equal("287082", ids.CalculateTotp(secret));

            ids.requestSelectInfo = new OTPRequestSelectOut { time = 1111111109000 };
            Assert.Equal("081804", ids.CalculateTotp(secret));
        }
    }
}
