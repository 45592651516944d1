/*
 * At Awake, walks GameObject hierarchies and builds a text dump of each object's name, position,
 * rotation, scale, components and public field values, recursing into its children. The roots come
 * from objectsToOutput or, when that array is empty, from the first parentless object found. The
 * recursive builders share the tab and tabcount fields for indentation, so each IncrementTab is
 * paired with a DecrementTab to bring the depth back to where it began. Static reflection helpers
 * read and write public fields by name.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;
using Random = UnityEngine.Random;
public class OutputSceneInfo : MonoBehaviour {
	
	//------------------------------------------------------------------------------------------------------------
	public static T GetReference<T>(object inObj, string fieldName) where T : class
	{
		// Returns null when the field is absent or its value is not a T.
		return GetField(inObj, fieldName) as T;
	}
	
	//------------------------------------------------------------------------------------------------------------
	public static T GetValue<T>(object inObj, string fieldName) where T : struct
	{
		// A missing field yields null, and unboxing null to a struct type throws a
		// NullReferenceException.
		return (T)GetField(inObj, fieldName);
	}
	
	//------------------------------------------------------------------------------------------------------------
	public static void SetField(object inObj, string fieldName, object newValue)
	{
		// Type.GetField(string) finds only public fields, so here and in GetField any other name
		// is silently ignored.
		FieldInfo lFieldInfo = inObj.GetType().GetField(fieldName);
		if (lFieldInfo != null)
			lFieldInfo.SetValue(inObj, newValue);
	}
	
	//------------------------------------------------------------------------------------------------------------
	// This is pretty nasty, but access restriction can work that way
	private static object GetField(object inObj, string fieldName)
	{
		object lReturnObj = null;

		FieldInfo lFieldInfo = inObj.GetType().GetField(fieldName);
		if (lFieldInfo != null)
			lReturnObj = lFieldInfo.GetValue(inObj);

		return lReturnObj;
	}

    private string tab = "";
    public GameObject[] objectsToOutput;
	
    void Awake() {
        string debugString = "";
        // When objectsToOutput is empty, every GameObject in the scene is scanned instead.
        if (objectsToOutput.Length > 0)
        {
            foreach (GameObject go in objectsToOutput)
            {
                BuildDebugString(go, ref debugString);
            }
        }
        else
        {
            GameObject[] tempObjects = (GameObject[])FindObjectsOfType(typeof(GameObject));
            foreach (GameObject obj in tempObjects)
            {
                if (obj.transform.parent == null)
                {
                    BuildDebugString(obj, ref debugString);
                    // The break stops after the first root-level object found, so only that one
                    // hierarchy is dumped.
                    break;
                }
            }
        }
        debugString += "end";
    }

    int tabcount;
    void IncrementTab()
    {
        tabcount++;
        // The indent is rebuilt from scratch at four spaces per level.
        tab = "";
        for (int i = 0; i < tabcount; i++)
        {
            tab += "    ";
        }
    }

    void DecrementTab()
    {
        tabcount--;
        tab = "";
        for (int i = 0; i < tabcount; i++)
        {
            tab += "    ";
        }
    }

    void BuildDebugString(GameObject pObject, ref string debugString)
    {
        // The rotation line prints the quaternion's x, y and z components and omits w; these are
        // not Euler angles.
        debugString += tab + pObject.name + "\n" + tab + pObject.transform.position.x + ", " + pObject.transform.position.y + ", " + pObject.transform.position.z + "\n" + tab + pObject.transform.rotation.x + ", " + pObject.transform.rotation.y + ", " + pObject.transform.rotation.z + "\n" + tab + pObject.transform.localScale.x + ", " + pObject.transform.localScale.y + ", " + pObject.transform.localScale.z + "\n" + tab + "{" + "\n";
        IncrementTab();
        // Dump components
        BuildDebugStringComponents(pObject, ref debugString);
        debugString += "\n" + tab + "[" + "\n";
        // Two indent levels are open here, one from the component block and one for the child
        // array. They are closed below in reverse order.
        IncrementTab();
        // Children are copied into a list so they can be sorted by name before the recursion.
        List<Transform> transforms = new List<Transform>();
        foreach (Transform t in pObject.transform)
        {
            transforms.Add(t);
        }
        // The arguments are swapped in the comparison, so children are visited in descending name
        // order, for example b before a.
        transforms.Sort(delegate (Transform t1, Transform t2) { return t2.name.CompareTo(t1.name); });
        foreach (Transform t in transforms)
        {
            BuildDebugString(t.gameObject, ref debugString);
            debugString += "\n" + tab + "," + "\n";
        }
        DecrementTab();
        debugString += "\n" + tab + "]" + "\n";
        DecrementTab();
        debugString += "\n" + tab + "}" + "\n";
    }


    void BuildDebugStringComponents(GameObject pObject, ref string debugString)
    {
        Component[] componentList;
        componentList = pObject.GetComponents<Component>();
        // Components are ordered by type name. A missing script is null here and is sorted first,
        // then reported by the null check below.
        System.Array.Sort(componentList, delegate (Component c1, Component c2) { if (c1 == null || c2 == null) return (c1 == null ? 0 : 1) - (c2 == null ? 0 : 1); return c1.GetType().Name.CompareTo(c2.GetType().Name); });
        for (int i = 0; i < componentList.Length; i++)
        {
            Component c = componentList[i];
            if (c == null)
            {
                debugString += tab + pObject.name + " has an empty script attached in position: " + i;
            }
            else
            {
                var t = c.GetType();
                debugString += tab + c + "\n" + tab + "{" + "\n";
                IncrementTab();
                // GetFields() returns only public fields, both instance and static.
                FieldInfo[] obj_fields = t.GetFields();
                for (int j = 0; j < obj_fields.Length; j++)
                {
                    System.Object field_value = obj_fields[j].GetValue(c);
                    // Only string, int, bool and float fields print their values. Any other field
                    // prints its type name instead.
                    if (obj_fields[j].FieldType == typeof(string))
                    {
                        string value = field_value as string;
                        debugString += tab + obj_fields[j].Name + " : " + value + "\n";
                    }
                    else if (obj_fields[j].FieldType == typeof(int))
                    {
                        int value = (int)field_value;
                        debugString += tab + obj_fields[j].Name + " : " + value + "\n";
                    }
                    else if (obj_fields[j].FieldType == typeof(bool))
                    {
                        bool value = (bool)field_value;
                        debugString += tab + obj_fields[j].Name + " : " + value.ToString() + "\n";
                    }
                    else if (obj_fields[j].FieldType == typeof(float))
                    {
                        float value = (float)field_value;
                        debugString += tab + obj_fields[j].Name + " : " + value + "\n";
                    }
                    else
                    {
                        debugString += tab + obj_fields[j].Name + " : " + obj_fields[j].FieldType.ToString() + "\n";
                    }
                }
                DecrementTab();
                debugString += tab + "\n" + tab + "}" + "\n";
            }
        }

    }
}
