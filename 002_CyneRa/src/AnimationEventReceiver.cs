/*
 * Unity animation events call these public methods by name on the animated object. They forward
 * feedback cues to the replay manager's learn UI and completion handler, and they play MasterAudio
 * sounds and child particle systems.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

public class AnimationEventReceiver : MonoBehaviour {

	public void FeedbackOn(){
		ReplayManager.Instance.ReplayerUIManager.GetLearnUI().FeedbackOn();
	}

	public void FeedbackFinished(){
		ReplayManager.Instance.FeedbackComplete();
	}

	public void DoorClosed(){
		MasterAudio.PlaySoundAndForget("DoorClose");
	}

	// This function supports sound events with variations using the syntax 'Group:Variation'
	public void PlaySound(string soundString){
		// A string like "Door:2" plays group "Door" with variation "2". Anything after a second
		// colon is ignored.
		if(soundString.Contains(":")){
			string[] parts = soundString.Split(':');
			MasterAudio.PlaySoundAndForget(parts[0], 1f, null, 0, parts[1]);
		} else {
			MasterAudio.PlaySoundAndForget(soundString);
		}
	}

	public void PlayChildParticle(string particleName){
		// Transform.Find looks the name up among this object's children, and a missing child is
		// skipped silently.
		Transform child = transform.Find(particleName);
		if(child){
			child.GetComponent<ParticleSystem>().Play();
		}
	}
}
