/*
 * A printer entry in a list: it stores the printer's name and address, forwards clicks to
 * PrinterManager and switches between connected and unconnected looks.
 */
using UnityEngine;

public class PrinterButton : MonoBehaviour {

    public string ip;
    public bool connected;
    public GameObject connectionParent;
    UIButton _uiButton;
    public UILabel printerLabel;
    public UILabel printerConnectedLabel;
    public UISprite borderSprite;

    void Awake()
    {
        _uiButton = GetComponent<UIButton>();

    }

    public void SetPrinter(string printer)
    {

        // Keeps the text after the last comma, so "Front,X" gives "X"; with no comma LastIndexOf
        // is -1 and the whole string is kept.
        ip = printer.Substring(printer.LastIndexOf(',') + 1);

        transform.name = printer;
        printerLabel.text = printer;
        printerConnectedLabel.text = printer;

        // Every call adds one more click handler, so calling this twice runs PrinterButtonPressed
        // twice per click.
        UIEventListener.Get(this.gameObject).onClick += PrinterManager.Instance.PrinterButtonPressed;
    }

    public void SetState(bool isConnected)
    {
        Debug.Log("setting button state: " + name + ", " + isConnected);

        // The connected colour is set both as the button's default and on its sprite, and
        // UpdateColor(true) applies it at once rather than by tween.
        _uiButton.defaultColor = (isConnected ? new Color(0f, 0.6784314f, 0.65882355f) : Color.white);
        _uiButton.GetComponent<UISprite>().color = (isConnected ? new Color(0f, 0.6784314f, 0.65882355f) : Color.white);

        _uiButton.UpdateColor(true);

        borderSprite.color = (isConnected ? Color.white : new Color(0.68235296f, 0.87058824f, 0.8745098f));

        connectionParent.SetActive(isConnected);

        printerLabel.gameObject.SetActive(!isConnected);
        printerConnectedLabel.gameObject.SetActive(isConnected);
        connected = isConnected;
    }

    public void ShowCurrentPrinterSettingsButtonPressed()
    {
        PrinterManager.Instance.ShowCurrentPrinterSettings();
    }
}
