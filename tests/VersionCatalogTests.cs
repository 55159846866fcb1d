using System;
using Newtonsoft.Json;
using VersionCatalogLib;
using Xunit;

public class VersionCatalogTests
{
    [Fact]
    public void ExpiredTaVersionGivesNewestCatalogEntry()
    {
        ConnectionManager.CreateInstance(@"{""TAClientLatestVersion"":""5.1.0.2"",""TAClientMsiDownloadUrl"":""https://h/ta.msi"",""VersionCatalogs"":[
            {""AppName"":""TA-Client"",""AppVersion"":""5.0.0.0"",""ReleaseType"":""Regular"",""ExpiryDate"":""20200101""},
            {""AppName"":""TA-Client"",""AppVersion"":""5.1.0.2"",""ReleaseDate"":""20200101"",""ExpiryDate"":""-"",""Sha256Hash"":""ab""}]}");
        var utils = new VersionCatalogUtils(VersionCatalogLibConstant.TAClient, new Version("5.0.0.0"));
        Assert.False(utils.IsValidVersion);
        Assert.True(utils.IsPolicyVersionFound());
        Assert.Equal("ab", utils.GetValidApplicationCatalog().Sha256Hash);
        Assert.Equal("https://h/ta.msi", utils.GetTAClientMsiDownloadUrl());
    }

    [Fact]
    public void UnparsableCatalogThrows()
    {
        ConnectionManager.CreateInstance("{not json");
        Assert.ThrowsAny<JsonException>(() => new VersionCatalogUtils(VersionCatalogLibConstant.TAClient, new Version("5.0.0.0")));
        ConnectionManager.CreateInstance("");
        Assert.Throws<DeserializeException>(() => new VersionCatalogUtils(VersionCatalogLibConstant.TAClient, new Version("5.0.0.0")));
    }
}
