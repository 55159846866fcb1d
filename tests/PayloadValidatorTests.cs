using IXVEVO.Client.RemediationProvider.Exceptions;
using IXVEVO.Client.RemediationProvider.Validators;
using Newtonsoft.Json.Linq;
using Xunit;

public class PayloadValidatorTests
{
    private class StringKeyValidator : PayloadValidator
    {
        private readonly string _key;
        public StringKeyValidator(string key) { _key = key; _errorMessage = key + " must be a string."; }
        protected override string _payloadKey => _key;
        protected override bool _isRequired => true;
        protected override JTokenType _tokenType => JTokenType.String;
        protected override bool ValidatePayload(JToken token) => token?.Type == _tokenType;
    }

    private static (StringKeyValidator, StringKeyValidator) Chain(string payload)
    {
        var first = new StringKeyValidator("a");
        var next = new StringKeyValidator("b");
        first.SetNextValidator(next);
        first.Validate(JObject.Parse(payload));
        return (first, next);
    }

    [Fact]
    public void MissingRequiredKeyStopsChain()
    {
        var (first, next) = Chain(@"{""b"":1}");
        Assert.IsType<InvalidPayloadException>(first.LastException);
        Assert.Null(next.LastException);
    }

    [Fact]
    public void ValidKeyHandsOnToNext()
    {
        var (first, next) = Chain(@"{""a"":""x"",""b"":1}");
        Assert.Null(first.LastException);
        Assert.Equal("The payload provided is not valid. b must be a string.", next.LastException.Message);
    }
}
