using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class MendsTests
    {
        [Fact]
        public void SearchResultsKeepTheirPageIndexWhenAnEarlierOneIsSkipped()
        {
            Engine.Reset();
            var go = new GameObject("scroll");
            go.SetActive(false);
            var scroll = go.AddComponent<InfiniteScroll>();
            var shown = new GroupNotification { groupType = "design_like", targetId = "a" };
            var next = new GroupNotification { groupType = "design_like", targetId = "b" };
            scroll._searched.Add(shown);

            // A page starting at 5 whose first result is already listed: the second result
            // belongs at 6, with 5 left empty for its row.
            scroll.AddSearchResults(new List<ISearchable> { shown, next }, 5);

            Assert.Equal(7, scroll._searched.Count);
            Assert.Null(scroll._searched[5]);
            Assert.Same(next, scroll._searched[6]);
        }

        [Fact]
        public void SocialEventsWakeWithTheStarterShapeCategories()
        {
            Engine.Reset();
            var events = new GameObject("HandleSocialEvents").AddComponent<HandleSocialEvents>();

            Assert.Same(events.BasicShapeIds, events.meshInCategoriesIds["_44"]);
            Assert.Same(events.ClassicShapeIds, events.meshInVoxelCategoriesIds["_23"]);
        }
    }
}
