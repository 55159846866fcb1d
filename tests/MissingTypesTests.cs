using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TAInstaller;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Helpers.Events;
using TAInstaller.Interfaces;
using TAInstaller.Model;
using TAInstaller.Util;
using Xunit;

public class MissingTypesTests
{
    private class App : IAppEventManager
    {
        public string Name => "test";
    }

    [Fact]
    public void RingPolicy_ReadsThePolicyKey()
    {
        string path = Constants.MellaDorPolicyRegistryPath + @"\DorviLor\GPO\PelroRaVersionPolicy";
        try
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue("IsVersionPolicy", 150, RegistryValueKind.DWord);
                key.SetValue("TAVersion", "5.1.0.2");
                key.SetValue("TMVersion", "3.4.1");
            }
            var policy = new RingPolicy();
            Assert.Equal(150, policy.PolicyEnabled);
            Assert.Equal("5.1.0.2", policy.PolicyVersionTA);
            Assert.Equal("3.4.1", policy.PolicyVersionDaaS);
            Assert.Null(policy.PolicyVersionPluginPkg);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
        }
    }

    [Fact]
    public void MRUAction_TriesMostRecentFirstAndRemembersTheOneThatWorked()
    {
        string file = Path.GetTempFileName();
        File.Delete(file);
        Func<List<ProxyList>> proxies = () => new[] { "http://a:1", "http://b:2", "http://c:3" }
            .Select(url => new ProxyList(PolicyEnum.ProxyStatic, "GPO", url)).ToList();
        try
        {
            var tried = new MRUAction<ProxyList>(proxies(), new ProxyObjectComparer(), new MRUXmlFileStore<ProxyList>(file))
                .TryNextAction(p => p.ListOfProxy[0] == "http://b:2").Select(p => p.ListOfProxy[0]).ToList();
            Assert.Equal(new[] { "http://a:1", "http://b:2" }, tried);

            tried = new MRUAction<ProxyList>(proxies(), new ProxyObjectComparer(), new MRUXmlFileStore<ProxyList>(file))
                .TryNextAction(p => false).Select(p => p.ListOfProxy[0]).ToList();
            Assert.Equal(new[] { "http://b:2", "http://a:1", "http://c:3" }, tried);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void EventTriggerManager_DeliversToTheRegisteredSenderOnly()
    {
        var app = new App();
        var received = new List<EventArgs>();
        EventTriggerManager.Instance.RegisterUpdatePropertyEventHandler(app, (sender, values) => received.AddRange(values));
        var update = new PropertyInfoEventArgs { Name = "Action", Value = ActionEnum.Completed };

        EventTriggerManager.Instance.TriggerUpdatePropertyEventHandler(new App(), update);
        Assert.Empty(received);
        EventTriggerManager.Instance.TriggerUpdatePropertyEventHandler(app, update);
        Assert.Same(update, Assert.Single(received));
    }

    [Fact]
    public void DotNetSupportAppHelper_AllowsOnlyVersionsBelowTheConfiguredOneOnAnOldFramework()
    {
        var field = typeof(TAIConfig).GetField("_jsonObject", BindingFlags.NonPublic | BindingFlags.Static);
        var config = TAIConfig.GetInstance();
        object saved = field.GetValue(null);
        try
        {
            field.SetValue(null, JObject.Parse(@"{""DotNetVersionSupport"":{""enabled"":true,""release"":2147483647,""ta"":{""version"":""5.0""}}}"));
            var helper = new DotNetSupportAppHelper(config);
            Assert.True(helper.CanUpgrade("4.9.1", MFDSource.TAService));
            Assert.False(helper.CanUpgrade("5.1", MFDSource.TAService));
        }
        finally
        {
            field.SetValue(null, saved);
        }
    }
}
