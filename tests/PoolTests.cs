/*
 * Runs the helper's application pool jobs against an IIS-style configuration file written for each
 * test. The ServerManager it reads maps a pool's state attribute to its state, Started when the
 * attribute is absent. The tests check both the file the start saves and the lines logged on
 * standard error.
 */
using System.IO;
using Proxy.OnDemandMgr.Helper;
using Xunit;

namespace Tests
{
    public class PoolTests : HelperTest
    {
        /// <summary>
        /// Field initializers run for each test instance that xUnit makes, so every test starts
        /// from this text in a fresh file. The pool named Started has no state attribute and so
        /// counts as started. Dispose unsets APPHOST_CONFIG.
        /// </summary>
        readonly string config_ = Config("APPHOST_CONFIG", @"<configuration><system.applicationHost>
  <applicationPools>
    <add name=""Stopped"" state=""Stopped"" />
    <add name=""Started"" />
    <add name=""Stopping"" state=""Stopping"" />
    <add name=""Second"" state=""Started"" />
  </applicationPools>
  <sites>
    <site name=""One"" id=""1"">
      <application path=""/"" applicationPool=""Second""><virtualDirectory path=""/"" physicalPath=""/srv/one"" /></application>
    </site>
    <site name=""Two"" id=""2"">
      <application path=""/"" applicationPool=""Started""><virtualDirectory path=""/"" physicalPath=""/srv/two"" /></application>
    </site>
  </sites>
</system.applicationHost></configuration>");

        [Fact]
        public void EnsureApplicationPoolStartedStartsAStoppedPoolAndLeavesAStartedOne()
        {
            var helper = new ProxyOnDemandMgrHelperClass();
            Assert.True(helper.EnsureApplicationPoolStarted("Stopped"));
            // Starting the pool saves the whole document, so the file now shows the new state
            // attribute.
            Assert.Contains(@"<add name=""Stopped"" state=""Started"" />", File.ReadAllText(config_));
            // A pool that is already started is expected to succeed without a change, reported
            // only in the log.
            var log = Log(() => Assert.True(helper.EnsureApplicationPoolStarted("Started")));
            Assert.Contains("'Started' is started - all set!", log);
        }

        [Fact]
        public void RecycleApplicationPoolRecyclesAStartedPool()
        {
            var log = Log(() => Assert.True(new ProxyOnDemandMgrHelperClass().RecycleApplicationPool("Started")));
            Assert.Contains("RecycleApplicationPool: Requesting recycle of 'Started'", log);
        }

        [Fact]
        public void RecycleApplicationPoolByPathFindsThePoolOfTheDirectory()
        {
            // The path differs from site Two's /srv/two in case and by a subfolder, yet the test
            // expects site Two's pool, Started, to be found and recycled.
            var log = Log(() => Assert.True(new ProxyOnDemandMgrHelperClass().RecycleApplicationPoolByPath("/LM/W3SVC/2/ROOT", "/SRV/Two/bin")));
            Assert.Contains("is running in ApplicationPool=Started", log);
            Assert.Contains("Requesting recycle of 'Started'", log);
        }

        [Fact]
        public void PoolJobsFailOnAnUnknownPoolAPoolInTransitionOrAnUnknownPath()
        {
            var helper = new ProxyOnDemandMgrHelperClass();
            // Missing names no pool, Stopping is between states, and no site has id 3; each is
            // expected to give false rather than throw.
            Assert.False(helper.EnsureApplicationPoolStarted("Missing"));
            Assert.False(helper.RecycleApplicationPool("Missing"));
            Assert.False(helper.RecycleApplicationPool("Stopping"));
            Assert.False(helper.RecycleApplicationPoolByPath("/LM/W3SVC/3/ROOT", "/srv/three"));
        }
    }
}
