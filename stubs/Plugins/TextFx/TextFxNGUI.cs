// Stand-in for TextFx (the text animation plugin) on NGUI labels: an NGUI label whose animation manager
// "plays" by waiting the delay, leaving the text in its end (fully shown) state and calling the callback.
using System;
using System.Collections;
using UnityEngine;

namespace TextFx
{
    public class TextFxAnimationManager
    {
        readonly MonoBehaviour owner;
        public bool Playing { get; private set; }
        public TextFxAnimationManager(MonoBehaviour owner) { this.owner = owner; }

        public void PlayAnimation(float delayOffset = 0f, Action animationCompleteCallback = null)
        {
            Playing = true;
            if (owner != null && owner.isActiveAndEnabled) owner.StartCoroutine(Run(delayOffset, animationCompleteCallback));
            else Finish(animationCompleteCallback);
        }

        IEnumerator Run(float delay, Action callback)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            else yield return null;
            Finish(callback);
        }

        void Finish(Action callback)
        {
            Playing = false;
            callback?.Invoke();
        }
    }

    public class TextFxNGUI : UILabel
    {
        TextFxAnimationManager mAnimationManager;
        public TextFxAnimationManager AnimationManager { get { return mAnimationManager ?? (mAnimationManager = new TextFxAnimationManager(this)); } }
        public void SetText(string newText) { text = newText; }
    }
}
