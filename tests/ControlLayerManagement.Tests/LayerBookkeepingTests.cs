using System.Collections.Generic;
using Messaging;
using ScriptableActions;
using Xunit;

namespace ControlLayerManagement.Tests
{
    /// <summary>
    /// What every layer does through its bases: a change of its data marks the project modified unless
    /// a project is loading, and loading numbers the layers anew.
    /// </summary>
    public class LayerBookkeepingTests
    {
        private class Layer : IdHandler
        {
        }

        [Fact]
        public void ALayerChangeMarksTheProjectModifiedExceptWhileLoading()
        {
            var subtypes = new List<MessageSubtype>();
            NotificationHandler handler = m => { if (m.Sender is Layer) subtypes.Add(m.Subtype); };
            Notifier.SystemNotification += handler;
            try
            {
                var layer = new Layer();
                Notifier.System(MessageSubtype.DataCollectorChanged, layer);
                Assert.Equal(new[] { MessageSubtype.DataCollectorChanged, MessageSubtype.VariableChanged }, subtypes);

                subtypes.Clear();
                Notifier.EnableSystemNotifications(MessageSubtype.VariableChanged, false);
                Notifier.System(MessageSubtype.GraphicsChanged, layer);
                Notifier.EnableSystemNotifications(MessageSubtype.VariableChanged, true);
                Assert.Equal(new[] { MessageSubtype.GraphicsChanged }, subtypes);
            }
            finally
            {
                Notifier.SystemNotification -= handler;
            }
        }

        [Fact]
        public void LoadingNumbersLayersFromOneAndUnnamedLayersGoByTheirId()
        {
            IdHandler.Reset();
            var first = new Layer();
            var second = new Layer { Name = "Design" };

            Assert.Equal(1, first.Id);
            Assert.Equal("1", first.NameOrId);
            Assert.Equal("Design", second.NameOrId);
        }
    }
}
