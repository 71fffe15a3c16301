/*
 * Drives LockedModelWatcher with models built on an SldWorks instance. It checks that property
 * edits raise Changed unless Suppress is set, and that closing the document raises Destroyed. It
 * also checks that Dispose stops further events and that in an assembly only component additions
 * and removals count.
 */
using SolidWorks.Interop.sldworks;
using Xunit;

namespace PropertyManagerAddIn.Tests
{
    public class WatcherTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own SldWorks.
        /// </summary>
        readonly SldWorks m_Sw = new SldWorks();

        [Fact]
        public void PropertyChangesRaiseChangedUnlessSuppressed()
        {
            var part = Models.Bracket(m_Sw);
            var watcher = new LockedModelWatcher(part);
            int changed = 0;
            watcher.Changed += () => changed++;
            var mgr = part.Extension.get_CustomPropertyManager("Default");

            mgr.Add("Finish", "Painted");
            mgr.Add("Finish", "Raw");
            mgr.Delete2("Finish");
            // Adding, replacing and deleting a property each raise Changed once, giving 3.
            Assert.Equal(3, changed);

            watcher.Suppress = true;
            mgr.Add("Finish", "Painted");
            Assert.Equal(3, changed);
        }

        [Fact]
        public void ClosingRaisesDestroyedAndDisposeDetaches()
        {
            var part = Models.Bracket(m_Sw);
            var watcher = new LockedModelWatcher(part);
            int destroyed = 0, changed = 0;
            watcher.Destroyed += () => destroyed++;
            watcher.Changed += () => changed++;

            // This is the path of the part that Models.Bracket opened.
            m_Sw.CloseDoc("/p/bracket.sldprt");
            Assert.Equal(1, destroyed);

            watcher.Dispose();
            // An edit through the file-level manager, named by the empty string, raises nothing
            // once the watcher is disposed.
            part.Extension.get_CustomPropertyManager("").Add("Finish", "Painted");
            Assert.Equal(0, changed);
        }

        [Fact]
        public void AssemblyItemsCountOnlyComponents()
        {
            var top = Models.Top(m_Sw);
            var watcher = new LockedModelWatcher(top);
            int changed = 0;
            watcher.Changed += () => changed++;

            // A feature is not a component, so Changed stays at 0.
            top.AddFeature("Plane4", "RefPlane");
            Assert.Equal(0, changed);

            var comp = top.AddComponent("/a/p2.sldprt", "Default", null);
            top.RemoveComponent(comp);
            // The addition and the removal each count once, giving 2.
            Assert.Equal(2, changed);

            watcher.Dispose();
            top.AddComponent("/a/p2.sldprt", "Default", null);
            Assert.Equal(2, changed);
        }
    }
}
