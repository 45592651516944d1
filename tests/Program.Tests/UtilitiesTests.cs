/*
 * Unit tests for account-field validation, email detection in two separate helpers, gzip
 * compression of repeated bytes, and a recursive child search on a transform hierarchy; each test
 * builds its own input.
 */
using CyneRa.Utilities;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void AccountFieldsAreValidatedBeforeSending()
        {
            Assert.True(InputValidation.IsEmailCorrect("pupil@school.example.org"));
            // A domain without a dotted suffix must be rejected.
            Assert.False(InputValidation.IsEmailCorrect("pupil@school"));
            Assert.True(InputValidation.IsUsernameCorrect("Maker_42"));
            Assert.False(InputValidation.IsUsernameCorrect("bad;name"));
            Assert.False(InputValidation.IsUsernameCorrect(""));
        }

        [Fact]
        public void EmailWithATopLevelDomainOfMoreThanFourLettersIsAccepted()
        {
            Assert.True(InputValidation.IsEmailCorrect("teacher@school.academy"));
            // Both helpers must accept a seven-letter top-level domain.
            Assert.True(SocialManager.IsEmail("teacher@school.academy"));
        }

        [Fact]
        public void GzipRoundTripsDesignBytes()
        {
            var data = System.Text.Encoding.UTF8.GetBytes(new string('a', 1000) + "design");
            var packed = GzipUtil.Compress(data);
            // The 1006 input bytes are mostly one repeated letter, so the compressed array must
            // come out shorter.
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, GzipUtil.Decompress(packed));
        }

        [Fact]
        public void DeepChildIsFoundDepthFirst()
        {
            Engine.Reset();
            var root = new GameObject("root").transform;
            var a = new GameObject("a").transform; a.SetParent(root);
            var b = new GameObject("b").transform; b.SetParent(a);
            var target = new GameObject("target").transform; target.SetParent(b);
            // The target sits three levels below root, so the search must descend past direct
            // children; Assert.Same requires the exact instance.
            Assert.Same(target, root.FindDeepChild("target"));
            // A name found nowhere yields null.
            Assert.Null(root.FindDeepChild("missing"));
        }
    }
}
