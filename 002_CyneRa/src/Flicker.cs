/*
 * Makes a material flicker by turning its emission keyword off for 0.1 to 0.35 seconds, at random
 * intervals of 0.8 to 3.2 seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Flicker : MonoBehaviour
{
    public int materialIdx;
    float _timer;
    Material _mat;


    void Awake()
    {
        // Reading materials gives this renderer its own material instances, so the flicker does
        // not reach other objects.
        _mat = GetComponent<Renderer>().materials[materialIdx];
        _mat.EnableKeyword("_EMISSION");
    }

    void Update() 
    {
        _timer -= Time.deltaTime;
        // The timer starts at zero, so the first flicker begins on the first frame.
        if (_timer < 0) 
        {
            StartCoroutine("FlickerCoroutine");
            _timer = Random.Range(0.8f, 3.2f);
        }
    }

    IEnumerator FlickerCoroutine()
    {
        _mat.DisableKeyword("_EMISSION");
        yield return new WaitForSeconds(Random.Range(0.1f, 0.35f));
        _mat.EnableKeyword("_EMISSION");
    }
}
