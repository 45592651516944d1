/*
 * Colours and titles the activity menu to match the module currently chosen in DesignManager. The
 * title text is localised, so UpdateLabels runs once in Start and again whenever LanguageManager
 * reports a language change. The subscription is removed in OnDestroy so the language manager does
 * not keep calling a destroyed popup. The tutorial, my-designs and gallery backgrounds share one
 * colour, and the create background takes its own.
 */
using SmartLocalization;
using UnityEngine;

public class ActivitySelectPopup : MonoBehaviour {
	
	public Color shaperColour;
	public Color characterColour;
	public Color blockerColour;
	public Color doodlerColour;
	public Color toyDesignerColour;
	public Color gearsColour;
	public Color competitionColour;
	public Color shaperCreateColour;
	public Color characterCreateColour;
	public Color blockerCreateColour;
	public Color doodlerCreateColour;
	public Color toyDesignerCreateColour;
	public Color gearsCreateColour;
	
	public UISprite tutorialBG;
	public UISprite createBG;
	public UISprite myDesignsBG;
	public UISprite galleryBG;
	
	public UILabel titleLabel;
	public UILabel tutorialLabel;
	public UILabel createNewLabel;
	public UILabel myDesignsLabel;
	public UILabel galleryLabel;
	
	public UISprite tutorialIcon;
	public UISprite createNewIcon;
	public UISprite myDesignsIcon;
	public UISprite galleryIcon;
	
	void Start()
	{
		// Events
		LanguageManager.Instance.OnChangeLanguage += OnChangeLanguage;

		UpdateLabels();
	}

	void OnDestroy()
	{
		// The handler is only detached while a language manager instance still exists.
		if (LanguageManager.HasInstance)
		{
			// Remove delegates
			LanguageManager.Instance.OnChangeLanguage -= OnChangeLanguage;
		}
	}

	// Event executed on change language.
	void OnChangeLanguage( LanguageManager thisLanguageManager )
	{
		UpdateLabels();
	}
	
	void UpdateLabels()
	{
		// These are the defaults. The literal "Shaper" is replaced in every branch except
		// Competition, where it stays as the title whenever no competition details are loaded.
		Color colour = shaperColour;
		Color createClr = shaperCreateColour;
		string labelText = "Shaper";
		if(DesignManager.Instance.currentModule == EnuDesignType.Avatar)
		{
			colour = characterColour;
			createClr = characterCreateColour;
			labelText = LanguageManager.Instance.GetTextValue("ModuleMenu10");
		}
		else if(DesignManager.Instance.currentModule == EnuDesignType.Voxel)
		{
			colour = blockerColour;
			createClr = blockerCreateColour;
			labelText = LanguageManager.Instance.GetTextValue("ModuleMenu11");
		}
		else if(DesignManager.Instance.currentModule == EnuDesignType.Doodler)
		{
			colour = doodlerColour;
			createClr = doodlerCreateColour;
			labelText = LanguageManager.Instance.GetTextValue("ModuleMenu12");
		}
		else if(DesignManager.Instance.currentModule == EnuDesignType.ToyDesigner)
		{
			colour = toyDesignerColour;
			createClr = toyDesignerCreateColour;
			labelText = LanguageManager.Instance.GetTextValue("ModuleMenu21");
		}
		else if(DesignManager.Instance.currentModule == EnuDesignType.Gears)
		{
			colour = gearsColour;
			createClr = gearsCreateColour;
			labelText = LanguageManager.Instance.GetTextValue("ModuleMenu23");
		}
		else if(DesignManager.Instance.currentModule == EnuDesignType.Competition)
		{
			colour = competitionColour;
			if(Competition.Instance.currentCompetitionDetails != null)
				labelText = Competition.Instance.currentCompetitionDetails.title;
			
			///hack to override the localisation
			tutorialLabel.GetComponent<SL_NGUILabel>().enabled = false;
			// The SL_NGUILabel components are switched off so that their localised text does not
			// overwrite the fixed English strings set below.
			createNewLabel.GetComponent<SL_NGUILabel>().enabled = false;
			galleryLabel.GetComponent<SL_NGUILabel>().enabled = false;
			
			tutorialLabel.text = "More information";
			createNewLabel.text = "Current entries";
			galleryLabel.text = "Hall of fame";
		}
		else
			labelText = LanguageManager.Instance.GetTextValue("ModuleMenu13");
		
		// In the Competition branch createClr keeps its default, the shaper create colour, because
		// that branch only sets the shared colour.
		tutorialBG.color = colour;
		createBG.color = createClr;
		myDesignsBG.color = colour;
		galleryBG.color = colour;
		
		// The module name is put into the localised template in place of the "<arg>" token. For
		// example, a template "Welcome to <arg>" with "Doodler" gives "Welcome to Doodler".
		titleLabel.text = LanguageManager.Instance.GetTextValue("ModuleMenu20").Replace("<arg>", labelText);
	}
}
