/*
 * Builds one HTML report per local user, listing their designs and curriculum challenge
 * assessments, after a teacher password check. ShowDialogue fills the student dropdown.
 * GenerateReport checks the password and starts MakerAssets' report file input.
 * GenerateReportAtLocation takes the chosen folder and starts a coroutine that runs
 * GenerateReportForUser for each selected user, one after another. Each user's design files and
 * challenge files are read, and images that are not on disk are fetched in parallel.
 * GenerateReportDocument then streams HTML into the shared reportFile writer, which Create opens
 * and Publish closes; the shared designsWritten counter lays the designs out two per table row.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Security;
using UnityEngine;
using DataModel;

public class ReportGenerator : MonoBehaviour
{
    /// <summary>
    /// Set by ShowDialogue and GenerateReport, so it points at whichever component last opened the
    /// dialogue or started a report; it stays null until then.
    /// </summary>
    public static ReportGenerator Instance = null;
    public GameObject Loading;
    public GameObject NotLoading;
    /// <summary>
    /// Reloaded from MakerAssets in ShowDialogue and again in the coroutine. The dropdown entries
    /// after the first follow this list's order.
    /// </summary>
    public List<LocalUser> users;
    /// <summary>
    /// Output folder set by GenerateReportAtLocation. Create writes the report files here, and the
    /// coroutine opens it in Explorer at the end.
    /// </summary>
    private string path = "";
    /// <summary>
    /// CSS colour strings that AddBodyText uses for the below, satisfactory and above results.
    /// </summary>
    private string red = "#EF3742";
    private string yellow = "#F68C28";
    private string green = "#82BC00";
    public GameObject DownloadDialoguePanel;
    public GameObject DownloadErrorPanel;
    public GameObject UIBlocker;
    public UIInput TeacherPassword;
    public UIPopupListEx StudentDropdown;
    public UIPopupListEx ContentDropdown;

    /// <summary>
    /// Number of files or designs processed before a coroutine yields a frame; with 8 it yields
    /// after the 8th, 16th and so on. It must be positive because it is used as a modulus divisor.
    /// </summary>
    public int StepsPerYield = 8;

    /// <summary>
    /// Makes the region and password check in Update run on the first frame only.
    /// </summary>
    private bool UIButtonActiveConfigured;
    /// <summary>
    /// Only one report is open at a time; reports stay separate only because users are processed
    /// strictly in sequence.
    /// </summary>
    private StreamWriter reportFile;
    /// <summary>
    /// Cells written in the current table section. An even count means the next cell opens a row,
    /// and an odd count means the next cell closes it.
    /// </summary>
    private int designsWritten;
    /// <summary>
    /// Designs whose images are being fetched. Used to skip duplicate fetches and to make
    /// GenerateReportForUser wait until every fetch is done.
    /// </summary>
    private List<DesignInfo> activeRequests = new List<DesignInfo>();

    public void Update()
    {
        if (UIButtonActiveConfigured)
        {
            return;
        }
        // The report button group stays visible only in the UAE or UAEStaging regions, and only
        // when a teacher password is set.
        if ((SocialManager.Instance.activeRegion != EnuRegion.UAEStaging &&
            SocialManager.Instance.activeRegion != EnuRegion.UAE)
            || TeacherPasswordAccess.Instance.password == "")
        {
            // The parent is hidden rather than NotLoading itself, because the coroutine toggles
            // NotLoading's own active state.
            NotLoading.transform.parent.gameObject.SetActive(false);
        }
        UIButtonActiveConfigured = true;
    }

    public void ShowDialogue()
    {
        Instance = this;
        DownloadDialoguePanel.SetActive(true);
        DownloadErrorPanel.SetActive(false);
        UIBlocker.SetActive(true);
        TeacherPassword.value = "";
        StudentDropdown.Clear();
        // itemData runs parallel to the items list. The first entry is the all-users option and
        // stores the same text as its label.
        StudentDropdown.itemData.Clear();
        StudentDropdown.AddItem("All users on this device");
        StudentDropdown.itemData[StudentDropdown.itemData.Count - 1] = "All users on this device";
        users = MakerAssets.Instance.GetLocalUsers();
        foreach (LocalUser user in users)
        {
            string realname = "";
            try
            {
                UserInfo ui = new UserInfo();
                // Reads the user's .user file only for the real name. Any failure is swallowed,
                // and the entry then shows the username alone.
                ui.Deserialize(File.ReadAllBytes(user.rootPath + Path.DirectorySeparatorChar + user.id + ".user"));
                realname = ui.realname;
            }
            catch
            {
            }
            // The label is like "Sam Lee (sam01)", or just "sam01" without a real name. itemData
            // keeps the bare username, which the coroutine compares against.
            StudentDropdown.AddItem(realname == "" || realname == null ? user.username : realname + " (" + user.username + ")");
            StudentDropdown.itemData[StudentDropdown.itemData.Count - 1] = user.username;
        }
        // Resets both dropdowns to their first entries: all users, and the option that includes
        // every design.
        StudentDropdown.value = StudentDropdown.items[0];
        ContentDropdown.value = ContentDropdown.items[0];
        TeacherPassword.value = "";
    }

    public void ClearDialogue()
    {
        DownloadDialoguePanel.SetActive(false);
        DownloadErrorPanel.SetActive(false);
        UIBlocker.SetActive(false);
    }

    public void ClearError()
    {
        DownloadErrorPanel.SetActive(false);
    }

    public void GenerateReport()
    {
        Instance = this;
        // A wrong password only shows the error panel; the dialogue stays open for another try.
        if (!TeacherPasswordAccess.Instance.CheckPassword(TeacherPassword.value))
        {
            DownloadErrorPanel.SetActive(true);
            return;
        }
        StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Report));
    }

    /// <summary>
    /// With cancelled set, the dialogue closes and no report is made; otherwise the folder is
    /// stored before the coroutine reads it.
    /// </summary>
    public void GenerateReportAtLocation(string path, bool cancelled = false)
    {
        if (cancelled)
        {
            ClearDialogue();
            return;
        }
        this.path = path;
        StartCoroutine(GenerateReportCoroutine());

        // Closing the dialogue does not stop the coroutine, which keeps running while this
        // component's object stays active.
        ClearDialogue();
    }

    private IEnumerator GenerateReportCoroutine()
    {
        // Keeps the coroutine advancing if the window loses focus, and is switched off again when
        // all reports are done.
        Application.runInBackground = true;
        Loading.SetActive(true);
        NotLoading.SetActive(false);

        // True when the first content option is chosen. It is passed as allDesigns and adds the
        // "Other Designs" section.
        bool contents = ContentDropdown.value == ContentDropdown.items[0];
        users = MakerAssets.Instance.GetLocalUsers();
        foreach (LocalUser user in users)
        {
            // StudentDropdown.data is the selected item's itemData, which is a username or the
            // all-users text.
            if (StudentDropdown.value == StudentDropdown.items[0] || StudentDropdown.data.ToString() == user.username)
            {
                // Waiting on each user's coroutine keeps reports in sequence, which the shared
                // reportFile and designsWritten need.
                yield return StartCoroutine(GenerateReportForUser(user, contents));
            }
        }

        // Opens Explorer rooted at the output folder, with forward slashes turned into
        // backslashes. For example, "C:/Reports" becomes /root,"C:\Reports".
        System.Diagnostics.Process.Start("explorer.exe", ("/root,\"" + path + "\"").Replace('/', '\\'));

        Loading.SetActive(false);
        NotLoading.SetActive(true);
        Application.runInBackground = false;
    }

    private IEnumerator FetchImage(DesignInfo di, string rootPath)
    {
        // A design already being fetched is skipped, so only one download runs per DesignInfo.
        if (activeRequests.Contains(di))
        {
            yield break;
        }
        activeRequests.Add(di);
        if (string.IsNullOrEmpty(di.snapshotUrl) && string.IsNullOrEmpty(di.thumbnailUrl))
        {
            // Builds a thumbnail path bucketed by the first three characters of the UID, so
            // globalUID must have at least three characters. For example, "abc123" gives
            // "img/design/thumbnail/abc/abc123.jpg".
            di.thumbnailUrl = "img/design/thumbnail/" + di.globalUID.Substring(0, 3) + "/" + di.globalUID + ".jpg";
        }
        yield return StartCoroutine(SocialManager.Instance.GetCoverPicture(di, true, true, gameObject));
        di.SaveImages(rootPath + Path.DirectorySeparatorChar + "Designs" + Path.DirectorySeparatorChar);
        // Removing the entry is what lets the wait loop in GenerateReportForUser end.
        activeRequests.Remove(di);
    }

    /// <summary>
    /// Reads every .psv design and every user-challenge file in the user's folder and loads the
    /// design images. It keeps the user's own non-hero designs, newest first, and loads the user
    /// record with two fallback paths. After image fetches finish, it writes the document and
    /// destroys the loaded textures.
    /// </summary>
    private IEnumerator GenerateReportForUser(LocalUser user, bool allDesigns = false)
    {
        List<DesignInfo> designs = new List<DesignInfo>();
        List<UserChallenge> userChallenges = new List<UserChallenge>();
        Texture2D hero = null;
        List<Texture2D> loadedTextures = new List<Texture2D>();
        int yieldCount = 0;
        if (Directory.Exists(user.rootPath + Path.DirectorySeparatorChar + "Designs"))
        {
            FileInfo[] files = new DirectoryInfo(user.rootPath + Path.DirectorySeparatorChar + "Designs").GetFiles("*.psv");
            foreach (FileInfo file in files)
            {
                string path = file.FullName;
                byte[] bytes = File.ReadAllBytes(path);
                DesignInfo info = new DesignInfo();
                info.Deserialize(bytes);
                // Looks for an image beside the .psv file in this order: .jpg, .png, _thumb.jpg,
                // _thumb.png.
                string imagePath = path.Replace(".psv", ".jpg");
                if (!File.Exists(imagePath))
                {
                    imagePath = path.Replace(".psv", ".png");
                }
                if (!File.Exists(imagePath))
                {
                    imagePath = path.Replace(".psv", "_thumb.jpg");
                }
                if (!File.Exists(imagePath))
                {
                    imagePath = path.Replace(".psv", "_thumb.png");
                }
                if (File.Exists(imagePath))
                {
                    Texture2D tex = new Texture2D(0, 0);
                    // Textures are tracked so they can be destroyed once the report is written.
                    loadedTextures.Add(tex);
                    tex.LoadImage(File.ReadAllBytes(imagePath));
                    info.snapshotThumbnail = tex;
                    // The avatar picture is the user's own Hero-type design; if several match, the
                    // last file read wins.
                    if (info.designType == EnuDesignType.Hero && info.authorID == user.id)
                    {
                        hero = tex;
                    }
                }
                else
                {
                    Debug.Log("Fetch design: " + info.globalUID);
                    // Started without waiting, so several downloads can run at once; the loop
                    // after the files are read waits for them.
                    StartCoroutine(FetchImage(info, user.rootPath));
                }
                // Only designs this user authored, excluding the hero, appear in the report.
                if (info.authorID == user.id && info.designType != EnuDesignType.Hero)
                {
                    bool designAdded = false;
                    // Insertion keeps the list newest first. For example, with dates [10, 5] a new
                    // design dated 7 goes to index 1, giving [10, 7, 5]; an equal date goes after
                    // the existing one.
                    for (int i = 0; i < designs.Count; i++)
                    {
                        if (info.creationDate > designs[i].creationDate)
                        {
                            designAdded = true;
                            designs.Insert(i, info);
                            break;
                        }
                    }
                    if (!designAdded)
                    {
                        designs.Add(info);
                    }
                }
                // yieldCount runs across both file loops, so the frame budget counts design files
                // and challenge files together.
                if (++yieldCount % StepsPerYield == 0)
                {
                    yield return null;
                }
            }
        }

        if (Directory.Exists(user.rootPath + Path.DirectorySeparatorChar + "UserChallenges"))
        {
            // Every file in UserChallenges is deserialised, with no extension filter.
            string[] files = Directory.GetFiles(user.rootPath + Path.DirectorySeparatorChar + "UserChallenges");
            foreach (string file in files)
            {
                byte[] bytes = File.ReadAllBytes(file);
                UserChallenge challenge = new UserChallenge();
                challenge.Deserialize(bytes);
                userChallenges.Add(challenge);
                if (++yieldCount % StepsPerYield == 0)
                {
                    yield return null;
                }
            }
        }

        UserInfo ui = new UserInfo();
        try
        {
            ui.Deserialize(File.ReadAllBytes(user.rootPath + Path.DirectorySeparatorChar + user.id + ".user"));
        }
        catch
        {
            // Falls back to the UserList subfolder, then to curriculum 0 and an empty real name.
            try
            {
                ui.Deserialize(File.ReadAllBytes(user.rootPath + Path.DirectorySeparatorChar + "UserList" + Path.DirectorySeparatorChar + user.id + ".user"));
            }
            catch
            {
                ui.curriculum = 0;
                ui.realname = "";
            }
        }

        // Makes sure every image fetch started above has finished before any HTML is written.
        while (activeRequests.Count > 0)
        {
            yield return null;
        }

        yield return StartCoroutine(GenerateReportDocument(user.username, ui, designs, userChallenges, hero, allDesigns));

        // Textures are needed only while AddPicture encodes them, so they are freed after the
        // document is finished.
        foreach (Texture2D loaded in loadedTextures)
        {
            Destroy(loaded);
        }
    }

    /// <summary>
    /// Returns the record for this user and design with the latest updatedAt, or null if none
    /// match. On a tie the first one found is kept.
    /// </summary>
    UserChallenge GetUserChallenge(int userID, string designID, List<UserChallenge> userChallenges)
    {
        UserChallenge challenge = null;
        foreach (UserChallenge userChallenge in userChallenges)
        {
            if (userChallenge.userId == userID && userChallenge.designUID == designID)
            {
                if (challenge == null || userChallenge.updatedAt > challenge.updatedAt)
                {
                    challenge = userChallenge;
                }
            }
        }
        return challenge;
    }

    /// <summary>
    /// Writes a header with the hero picture, the names and the result tallies, then the curriculum
    /// section, then optionally the other designs. Publish closes the file at the end.
    /// </summary>
    IEnumerator GenerateReportDocument(string username, DataModelUser user, List<DesignInfo> designs, List<UserChallenge> challenges, Texture2D herotex, bool allDesigns)
    {
        Create(username, user == null ? "" : user.realname);
        reportFile.Write(@"
      <table class='primary-outer header'>
        <tr>
          <td class='personal-info'>");
        AddPicture(herotex, "hero");

        reportFile.Write("<br />");
        reportFile.Write("<h1>" + HtmlText(username) + "</h1>");
        reportFile.Write(HtmlText(user.realname) + "<br />");
        reportFile.Write("<br />");
        reportFile.Write(@"
          </td>
          <td>
            <table>
              <tr>
                <td>
                  <h3>Curriculum Challenges</h3>");
        // Tallies by ResultIndex: 0 is Satisfactory, 1 is Above and 2 is Below. Null assessments
        // and out-of-range indices are ignored, and every record counts, not just the latest per
        // design.
        int[] results = new int[3];
        foreach (UserChallenge challenge in challenges)
        {
            if (challenge.assessment != null && challenge.assessment.ResultIndex >= 0 && challenge.assessment.ResultIndex < 3)
            {
                results[challenge.assessment.ResultIndex]++;
            }
        }
        AddBodyText(results[1] + " Above Satisfactory", green);
        AddBodyText(results[0] + " Satisfactory", yellow);
        AddBodyText(results[2] + " Below Satisfactory", red);
        reportFile.Write(@"
                </td>");
        reportFile.Write(@"
              </tr>
            </table>
          </td>  
        </tr>  
      </table>
");
        reportFile.Write("<hr />");

        reportFile.Write(@"      <table class='primary-outer curriculum-challenges'>
        <tr><td colspan=""2""><h1>Curriculum Aligned Challenges</h1></td></tr>");
        designsWritten = 0;
        for (int designIndex = 0; designIndex < designs.Count; designIndex++)
        {
            DesignInfo di = designs[designIndex];
            if (di.challengeType == (int)EnuChallengeType.Curricula)
            {
                Debug.Log("Processing " + di.globalUID);
                AddDesign(di, true, challenges);
                // designsWritten is at least 1 after AddDesign, so this yields after every
                // StepsPerYield-th design cell.
                if (designsWritten % StepsPerYield == 0)
                {
                    yield return null;
                }
            }
        }
        // An odd count means the last row holds a single cell whose row AddDesign did not close.
        if (designsWritten % 2 == 1)
        {
            reportFile.Write("</tr>");
        }
        reportFile.Write(@"     
        </table>
      <hr />");

        if (allDesigns)
        {
            reportFile.Write(@"     
      <table class='primary-outer'>
        <tr>
          <td colspan=""2""><h1>Other Designs</h1></td>
        </tr>
");
            // Reset so the second table starts with a fresh row.
            designsWritten = 0;
            for (int designIndex = 0; designIndex < designs.Count; designIndex++)
            {
                DesignInfo di = designs[designIndex];
                if (di.challengeType != (int)EnuChallengeType.Curricula)
                {
                    Debug.Log("Processing " + di.globalUID);
                    if (di.challengeType == (int)EnuChallengeType.Custom)
                    {
                        // Yields what ChallengeManager returns for the linked custom challenge
                        // before the design is written.
                        yield return ChallengeManager.Instance.GetCustomChallenge(di.linkedId);
                    }
                    AddDesign(di);
                    if (designsWritten % StepsPerYield == 0)
                    {
                        yield return null;
                    }
                }
            }
            if (designsWritten % 2 == 1)
            {
                reportFile.Write("</tr>");
            }
            reportFile.Write(@"</table>");
        }

        Publish();
    }

    /// <summary>
    /// Writes one design cell; rows hold two cells. At count 0 it opens the row with &lt;tr&gt;,
    /// and at count 1 it closes it with &lt;/tr&gt;.
    /// </summary>
    void AddDesign(DesignInfo di, bool isChallenge = false, List<UserChallenge> userChallenges = null)
    {
        if (designsWritten % 2 == 0)
        {
            reportFile.Write("<tr>");
        }
        reportFile.Write("<td class='design-item'>");
        reportFile.Write("<table><tr><td class='image'>");
        // Prefers the thumbnail loaded from disk over the snapshot texture; with neither, the
        // image cell stays empty.
        if (di.snapshotThumbnail != null)
        {
            AddPicture(di.snapshotThumbnail);
        }
        else if (di.snapshotTexture != null)
        {
            AddPicture(di.snapshotTexture);
        }
        reportFile.Write("</td><td class='details'>");
        bool added = false;
        if (isChallenge && userChallenges != null)
        {
            UserChallenge userChallenge = GetUserChallenge(di.authorID, di.globalUID, userChallenges);
            if (userChallenge != null)
            {
                // Looks first in the curriculum challenges, then in ChallengeManager's custom
                // challenges under the same id.
                Challenge challenge = MakerAssets.Instance.GetCurriculumChallenge(userChallenge.challengeId);
                if (challenge == null && ChallengeManager.Instance.customChallenges.ContainsKey(userChallenge.challengeId))
                {
                    challenge = ChallengeManager.Instance.customChallenges[userChallenge.challengeId];
                }
                if (challenge != null)
                {
                    AddBodyText("<b>Challenge: " + HtmlText(challenge.title) + "</b>");
                    // Literal backslash-n sequences in the description become real newlines before
                    // escaping.
                    AddBodyText(HtmlText(challenge.description.Replace("\\n", "\n")));
                    AddBodyText("Curriculum Level: " + LoginManager.GetGradeFromCurriculum(challenge.curriculumLevel));
                    if (challenge.curriculumInfo != null)
                    {
                        foreach (ChallengeCurriculumInfo info in challenge.curriculumInfo)
                        {
                            if (userChallenge.assessment != null && info.shortName == userChallenge.assessment.CurriculumName)
                            {
                                AddBodyText("<b>Curriculum " + HtmlText(info.shortName) + ":</b> " + HtmlText(info.description));
                            }
                        }
                    }
                }
                // Set whenever a challenge record exists, even if no challenge definition was
                // found, so the plain block below is skipped.
                added = true;
                AddBodyText("<b>Design title: " + HtmlText(di.title == "" ? "Untitled" : di.title) + "</b>");
                AddBodyText("<b>Description:</b> " + HtmlText(di.description == "" ? "..." : di.description));
                AddBodyText("<b>Created on:</b> " + di.creationDate);
                if (userChallenge.assessment != null)
                {
                    if (userChallenge.assessment.ResultIndex == 0)
                    {
                        AddBodyText("<b>Result:</b> Satisfactory", yellow);
                    }
                    else if (userChallenge.assessment.ResultIndex == 1)
                    {
                        AddBodyText("<b>Result:</b> Above Satisfactory", green);
                    }
                    else if (userChallenge.assessment.ResultIndex == 2)
                    {
                        AddBodyText("<b>Result:</b> Below Satisfactory", red);
                    }
                    AddBodyText("<b>Teacher's Feedback:</b> " + HtmlText(userChallenge.assessment.Feedback));
                }
            }
        }
        // Plain details for designs outside the curriculum section, or curriculum designs without
        // a challenge record.
        if (!added)
        {
            AddBodyText("<b>" + HtmlText(di.title == "" ? "Untitled" : di.title) + "</b>");
            AddBodyText("<b>Description:</b> " + HtmlText(di.description == "" ? "..." : di.description));
            AddBodyText("<b>Created on:</b> " + di.creationDate);
        }
        reportFile.Write("</td></tr></table></td>");
        if (designsWritten % 2 == 1)
        {
            reportFile.Write("</tr>");
        }
        designsWritten++;
    }

    private static string HtmlText(string text)
    {
        // SecurityElement.Escape replaces < > & " and ' with entities, and null becomes empty
        // text.
        return text == null ? "" : SecurityElement.Escape(text);
    }

    void AddBodyText(string text, string colour = "")
    {
        // Text goes in unescaped, so callers pass user data through HtmlText and keep their own
        // <b> tags.
        reportFile.Write((colour != "" ? "<p style=\"color:" + colour + "\">" : "<p>") + text + "</p>\n");
    }

    void AddTitle(string text)
    {
        reportFile.Write("<h1>" + text + "</h1>\n");
    }

    /// <summary>
    /// Embeds the texture as a base64 PNG data URI, so the report needs no separate image files; a
    /// null picture writes nothing.
    /// </summary>
    void AddPicture(Texture2D picture, string cssClass = "")
    {
        if(picture == null)
        {
            return;
        }
        string base64String = Convert.ToBase64String(picture.EncodeToPNG());
        reportFile.Write("<img " + (cssClass == "" ? "" : "class=\"" + cssClass + "\" ") + " src=\"data:image/png;base64," + base64String + "\">\n");
    }

    private void Create(string name = "", string realname = "")
    {
        if (realname == null) realname = "";
        name = MakerAssets.Sanitise(name);
        realname = MakerAssets.Sanitise(realname);
        // Builds the name from the real name with underscores and the username, for example
        // report_Sam_Lee_sam01.
        string reportName = "report_" + (realname == "" ? "" : (realname.Replace(' ', '_') + "_")) + name;
        if (File.Exists(Path.Combine(path, reportName + ".html")))
        {
            // If the name is taken, the smallest free suffix is used; for example, the next name
            // is report_Sam_Lee_sam01_(1).html.
            int index = 1;
            while (File.Exists(Path.Combine(path, reportName + "_(" + index + ").html")))
            {
                index++;
            }
            reportName = reportName + "_(" + index + ")";
        }
        reportFile = new StreamWriter(Path.Combine(path, reportName + ".html"));
        reportFile.Write(@"
<!DOCTYPE html>
<html>
  <head>");
        reportFile.Write("<title>" + HtmlText(name) + (realname == "" ? "" : " - " + HtmlText(realname)) + " - Designs and Assessment</title>\n");
        // Inline stylesheet and opening markup for the #content wrapper that Publish closes.
        reportFile.Write(@"
    <link href=""https://fonts.googleapis.com/css?family=Rubik:400,700"" rel=""stylesheet"">
    <style>

        /*
            remove any inline styles from html
            remove width and heights off img tags
            remove cellpadding on table
            remove cellspacing
            remove valight
            set the html title to include username
        */
        #content {
          font-family: Rubik, Arial, Helvetica, sans-serif;
          max-width: 1000px;
          margin: 0 auto;
          color: #999;
          font-size:13px;
        }

        h1 {
          color: #00ADA8;
          font-size: 32px;
          font-weight: bold;
          line-height: 38px;
          margin-top: 30px;
          margin-bottom: 12px;
        }

        h3 {
          color: #999;
          font-size: 13px;
          font-weight: bold;
          margin-top: 40px;
        }

        hr {
          border: 0;
          height: 0;
          border-top: 1px solid rgba(0, 0, 0, 0.1);
          border-bottom: 1px solid rgba(255, 255, 255, 0.3);
          margin: 20px 0 0 0;
          width: 98%;
        }

        img {
          width: 100%;
          float: left;
          border-radius: 2px;
        }

        .hero {
          width: 30%;
        }

        img.hero {
          border-radius: 50%;
          box-shadow: rgba(0, 0, 0, 0.75) 4px 4px 25px -4px;
          width: 150px;
          height: 150px;
          margin: 20px 20px 0 0;
          float: left;
        }

        table {
          width: 100%;
        }

        table.header .personal-info {
          font-size: 16px;
        }

        table.primary-outer tr  td {
          width: 50%;
          vertical-align: top;
        }

        .design-item .image {
          width: 30%;
        }

        .design-item .details {
          width: 70%;
          padding: 10px;
        }    

        .above-satisfactory {
          color: green;
        }

        .satisfactory {
          color: orange;
        }   

        .below-satisfactory {
          color: red;
        }    

    </style>
  </head>
  <body>
    <div id=""content"">
");
    }

    void Publish()
    {
        // Closes the elements opened in Create; closing the writer flushes the file to disk.
        reportFile.Write(@"
    </div>
  </body>
</html> 
");
        reportFile.Close();
    }
}
