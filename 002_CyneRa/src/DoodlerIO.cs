/*
 * Saves, loads and exports the painter's doodle in several forms: as XML files or strings via
 * XmlSerializer, as a DataModel object, or as OBJ geometry through ObjExporter. Saving runs as a
 * coroutine that waits for the end of the frame, grabs a cropped and downscaled JPEG of the
 * screen, then writes the XML. Every load path hands a Doodle to painter.LoadDoodle, which
 * rebuilds the curve meshes and the model scene, so painter must be assigned before any call.
 */
using UnityEngine;
using System.Collections;
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using DataModel;

	public class DoodlerIO: Singleton<DoodlerIO>
	{
		public bool doodlerIsActive;
		public bool doodlerTutorialActive;
		public PaintCurveMeshComponent painter;
		
		public void Save(string filename)
		{
			StartCoroutine(SaveData(filename));
		}
		
		/// <summary>
		/// Collects every MeshFilter under the painter, nested ones included, after turning the
		/// painter to 90 degrees about X, and returns with that rotation still applied.
		/// </summary>
		public MeshFilter[] GetGeometry()
		{
			Doodle d = painter.Doodle;
		
			Component[] mesFilters = painter.GetComponentsInChildren(typeof(MeshFilter));
			painter.transform.localEulerAngles = new Vector3(90, 0, 0);
			
			MeshFilter[] meshFilters = new MeshFilter[mesFilters.Length];
    		for ( int i = 0; i < meshFilters.Length; i ++) {
        	meshFilters[i] = (MeshFilter) mesFilters[i];

    		}
		
			return meshFilters;
		
		}
		
		public void SaveGeometry(string filename)
		{
			Doodle d = painter.Doodle;
		
			Component[] mesFilters = painter.GetComponentsInChildren(typeof(MeshFilter));
			// ObjExporter bakes world-space positions, so the 90 degree tilt is present while it
			// runs; afterwards the rotation is set to zero.
			painter.transform.localEulerAngles = new Vector3(90, 0, 0);
			
			MeshFilter[] meshFilters = new MeshFilter[mesFilters.Length];
    		for ( int i = 0; i < meshFilters.Length; i ++) {
        	meshFilters[i] = (MeshFilter) mesFilters[i];

    		}
		
			ObjExporter.MeshesToFile( meshFilters, "ExportedObj", filename );
			painter.transform.localEulerAngles=new Vector3(0,0,0);
		}
		
		public void Load(string filename)
		{
			XmlSerializer xmls = new XmlSerializer(typeof(Doodle));
			
			// A missing file or bad XML throws out of here;
			// the string overload below catches instead.
			Stream s = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			
			Doodle d;
			try
			{
				d = (Doodle)xmls.Deserialize(s);
			}
			finally
			{
				s.Close();
			}
			
			painter.LoadDoodle(d);
		}
		
		public bool LoadDoodler(string recipe)
		{
			try 
			{
				XmlSerializer xmls = new XmlSerializer(typeof(Doodle));
				
				// DTD processing is prohibited and no resolver is set, so the recipe string cannot
				// pull in external entities.
				XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
				object deserializedResult = xmls.Deserialize(XmlReader.Create(new StringReader(recipe), settings));
				
				// A result that is not a Doodle becomes null, which fails inside LoadDoodle after
				// the current curves are already cleared; the catch then reports false.
				painter.LoadDoodle( deserializedResult as Doodle );
				return true;
			}
			catch 
			{
				Debug.Log("Error loading doodler for recipe " + recipe);
				return false;
			}
		}
		
		public string GetDoodlerRecipe()
		{
			Doodle d = painter.Doodle;
		    
		    // An empty prefix mapped to an empty namespace keeps the serializer from adding xsi
		    // and xsd declarations to the root; the result is what LoadDoodler(string) reads back.
		    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
		    ns.Add("", "");
		    
		    XmlSerializer xs = new XmlSerializer(typeof(Doodle));
		 
		    StringWriter sw = new StringWriter();
		    xs.Serialize(sw, d, ns);
		    
		    return sw.GetStringBuilder().ToString();
		}
		
		public bool LoadDoodler(DataModel.DataModelDoodle dataModel)		
		{
            // Conversion errors, such as a curve with fewer normals than points, are logged and
            // reported as false.
            try
            {
                    Doodle d = new Doodle(dataModel);
                    painter.LoadDoodle(d);
                    return true;
            }
            catch (Exception e)
            {
				Debug.Log("Error loading doodler - "+e.Message+" exception: "+e);
                return false;
            }
            
        }

	    public DataModelDoodle GetDoodlerDataModel()
	    {
		    return painter.Doodle.ToDataModelDoodle();
	    }

		/// <summary>
		/// Runs from Save as a coroutine; FileMode.Create replaces any existing file at filename.
		/// </summary>
		IEnumerator SaveData(string filename)
		{
			// We should only read the screen buffer after rendering is complete
			yield return new WaitForEndOfFrame();

			// Capture screen shot
			CaptureScreenshot(674, 501);
			
			Doodle d = painter.Doodle;
			
			XmlSerializer xmls = new XmlSerializer(typeof(Doodle));
			
			Stream s = new FileStream(filename, FileMode.Create,FileAccess.Write, FileShare.None);
			
			xmls.Serialize(s, d);
			
			s.Close();
		}

		public byte[] CaptureScreenshot(int targetWidth, int targetHeight)
		{
			Texture2D texture;

			// Pick the larger of the two possible pre-scale crops
			int width = Screen.width;
			int height = Screen.height;
			int crop_h = height;
			// Crop width matching the target aspect at full screen height. For a 1920x1080 screen
			// and a 674x501 target: 674*1080/501 = 1452 by integer division, which fits, so a
			// 1452x1080 rect starting at x=234 is read.
			int crop_w = (targetWidth * crop_h) / targetHeight;
			if (crop_w <= width)
			{
				texture = new Texture2D(crop_w, crop_h, TextureFormat.RGB24, false);
				Rect capturedRect = new Rect((width - crop_w)/2, 0, crop_w, crop_h);
				texture.ReadPixels(capturedRect, 0, 0);
				texture.Apply();
			}
			else
			{
				// Too wide for the screen, as in portrait: for 720x1280, crop_w would be 1721, so
				// the full width is kept and crop_h = 501*720/674 = 535, centred at y=372.
				crop_w = width;
				crop_h = (targetHeight * crop_w) / targetWidth;

				texture = new Texture2D(crop_w, crop_h, TextureFormat.RGB24, false);
				Rect capturedRect = new Rect(0, (height - crop_h)/2, crop_w, crop_h);
				texture.ReadPixels(capturedRect, 0, 0);
				texture.Apply();
			}
			
			// Both the crop and the scaled copy are destroyed; only the encoded bytes leave this
			// method.
			Texture2D scaled = ScaleTexture(texture, targetWidth, targetHeight);
			Destroy(texture);
			texture = scaled;
			var jpgBytes = texture.EncodeToJPG();
			Destroy(texture);
			return jpgBytes;
		}
		
		/// <summary>
		/// Resamples to width x height with a weighted nine-tap filter per output pixel: the pixel
		/// centre at weight 1, four quarter-pixel diagonals at 0.25 and four half-pixel diagonals
		/// at 0.125. Offsets are measured in output pixels, and UVs are normalised by the output
		/// size.
		/// </summary>
		Texture2D ScaleTexture(Texture2D src, int width, int height)
		{
		    Texture2D result = new Texture2D(width, height, src.format, false);
		    Color[] rpixels = new Color[width*height];
		    float inverseX = 1.0f/width;
		    float inverseY = 1.0f/height;
		    
		    for(int px = 0; px < rpixels.Length; px++) {
		        float u = (px%width) + 0.5f;
		        float v = (px/width) + 0.5f;

		        Color pixel = src.GetPixelBilinear(u * inverseX, v * inverseY);
		        pixel += 0.25f * src.GetPixelBilinear((u + 0.25f) * inverseX, (v + 0.25f) * inverseY);
		        pixel += 0.25f * src.GetPixelBilinear((u - 0.25f) * inverseX, (v + 0.25f) * inverseY);
		        pixel += 0.25f * src.GetPixelBilinear((u - 0.25f) * inverseX, (v - 0.25f) * inverseY);
		        pixel += 0.25f * src.GetPixelBilinear((u + 0.25f) * inverseX, (v - 0.25f) * inverseY);

		        pixel += 0.125f * src.GetPixelBilinear((u + 0.5f) * inverseX, (v + 0.5f) * inverseY);
		        pixel += 0.125f * src.GetPixelBilinear((u - 0.5f) * inverseX, (v + 0.5f) * inverseY);
		        pixel += 0.125f * src.GetPixelBilinear((u - 0.5f) * inverseX, (v - 0.5f) * inverseY);
		        pixel += 0.125f * src.GetPixelBilinear((u + 0.5f) * inverseX, (v - 0.5f) * inverseY);

		        // The weights sum to 1 + 4*0.25 + 4*0.125 = 2.5, so this divide keeps overall
		        // brightness unchanged.
		        pixel /= 2.5f;

		        rpixels[px] = pixel;
		    }

		    result.SetPixels(rpixels,0);
		    result.Apply();
		    return result;
		}

	}
