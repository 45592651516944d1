using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The image maker (generator mode): the Player's --generator start makes the game the image maker, whose
    /// ProductCreator (in the editor scene) works through the server stand-in's job queues.
    /// </summary>
    public class GeneratorTests
    {
        [Fact]
        public void GeneratorStartRunsTheGenerateLoop()
        {
            using (var server = new GameServer.Server().Start().StartTls(443))
            {
                server.Gateway.Enqueue("stl-queue", "ab" + Guid.NewGuid().ToString("N"));
                Engine.Reset();
                Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "generator-tests-" + Guid.NewGuid().ToString("N"));
                Player.Program.Start(server.SecureAddress, "STLFile");
                AccountsTests.RunUntil(() => server.Gateway.GenerateFails.Count > 0);
                Console.WriteLine("DBG " + string.Join(",", server.Gateway.Received));
                Assert.Same(ProductCreator.Instance, ReferenceManagerEditor.Instance.productCreator);
            }
        }
    }
}
