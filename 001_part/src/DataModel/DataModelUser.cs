/*
 * A user's stored profile: onboarding and tutorial progress flags, curriculum, real name, a secret
 * string, several int codes and levels, and the onboarding step.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public partial class DataModelUser
    {
        public bool hasCreatedFirstDesign;
        public bool hasUsedFinishProcess;
        public bool hasMadeMaze;
        public bool hasUnlockedWorld;
        public bool seenUserChallenges;
        public string secret;
        public int curriculum;
        public string realname;
        public bool doneCustomPartTutorial;
        public int onboardingStep;
        public int unlockCode;
        public int classCode;
        public int memberLevel;
        public bool finishedOnboardingTasks;
    }
}
