/*
 * Scrolls a texture while the component is enabled. On a UITexture it shifts uvRect each frame by
 * speed times direction; otherwise it moves the vertical texture offset of the renderer's
 * material. Awake picks the target once, and OnEnable and OnDisable set the flag that Update
 * checks.
 */
using UnityEngine;

public class UVScroller : MonoBehaviour {
	public float speed;
	public Vector2 direction;

	UITexture _tex;
	Material _mat;
	bool _moving;

	void Awake()
	{
		_tex = GetComponent<UITexture>();
		
		// No UI texture??  Use material, this is 3d object
		if (_tex == null) 
			_mat = GetComponent<Renderer>().material;
		
	}

	void Update () 
	{
		if (_moving)
		{
			if (_tex)
			{
				var rect = new Rect(_tex.uvRect.x 
				                    + Time.deltaTime * this.speed * direction.x,
				                    _tex.uvRect.y 
				                    + Time.deltaTime * this.speed * direction.y,
				                    _tex.uvRect.width,
				                    _tex.uvRect.height);
				// A whole-unit step leaves the image unchanged when the texture repeats, so x is
				// pulled back toward zero. For example, 1.02 becomes 0.02.
				if (rect.x > 1)
					rect.x -= 1;
				else if (rect.x < -1)
					rect.x += 1;
				
				if (rect.y > 1)
					rect.y -= 1;
				else if (rect.y < -1)
					rect.y += 1;
				
				_tex.uvRect = rect;
			}
			else if (_mat) // Need this for many texture backgrounds!
			{
				// The offset is computed from total elapsed time, not added up frame by frame, and
				// direction is ignored. For example, speed 0.25 at 5 seconds gives 1.25, which
				// wraps to 0.25.
				var offset = Time.time * speed;
				
				if (offset > 1)
					offset--;
				else if (offset < -1)
					offset++;
				
				// Don't support horizontal scroll on materials
				_mat.SetTextureOffset("_MainTex", new Vector2(0, offset));
			}
		}
	}

	void OnEnable()	{
		_moving = true;
	}

	void OnDisable() {
		_moving = false;
	}
}
