/*
 * Slides a panel between open and closed X positions while fading a background, and blocks editor
 * input while the panel is open. TogglePanel only sets the goals and starts movement; Update then
 * eases toward them each frame and, once a close finishes, refreshes the scripts list.
 */
using UnityEngine;
using UnityEngine.UI;

namespace jalledex.basicIC10Compiler.UI {

public class PanelOpenClose : MonoBehaviour
{
    bool panelOpened = false;
    
    public float openPositionX;
    public float closedPositionX = -365f;
    public float openAlpha = 0.75f;
    public float closedAlpha;
    
    bool inMovement;

    float goalPositionX = -365f;
    float goalAlpha;

    public float speed = 1f;

    Vector3 panelPosition;

    float currentAlpha;

    public RectTransform panel;
    public CanvasGroup background;

    public jalledex.basicIC10Compiler.FileControllers.FilesLister filesListerScript;

    public InGameTextEditor.TextEditor inputTextEditor;

    int screen_previousHeight;
    int screen_previousWidth;

    // Start is called before the first frame update
    void Start()
    {
        panelPosition = panel.position;
    }

    public void TogglePanel(bool closePanelOnly = false)
    {
        // With closePanelOnly set, a call on an already closed panel does nothing, so this form
        // can close the panel but never open it.
        if(closePanelOnly && !panelOpened) { return; }

        panelOpened = !panelOpened;

        inputTextEditor.disableInput = panelOpened;

        goalPositionX = panelOpened ? openPositionX : closedPositionX;
        goalAlpha = panelOpened ? openAlpha : closedAlpha;

        inMovement = true;
    }



    // Update is called once per frame
    void Update()
    {
        if(screen_previousHeight != Screen.height || screen_previousWidth != Screen.width) { // an editor panel becomes bugged when the window is resized
            panel.ForceUpdateRectTransforms();
            screen_previousHeight = Screen.height;
            screen_previousWidth = Screen.width;

            // Only Y is re-read after a resize; X stays driven by the animation below.
            panelPosition.y = panel.position.y;
        }


        if(!inMovement) { return; }



        // Lerp covers a fraction deltaTime*speed of the remaining gap each frame, e.g. 0.016 × 1
        // covers 1.6%, so motion slows as it nears the goal.
        panelPosition.x = Mathf.Lerp(panelPosition.x, goalPositionX, Time.deltaTime * speed);
        currentAlpha = Mathf.Lerp(currentAlpha, goalAlpha, Time.deltaTime * speed);

        panel.position = panelPosition;
        background.alpha = currentAlpha;
        background.gameObject.SetActive(currentAlpha >= 0.01f);

        // Easing this way never lands exactly on the goal, so movement ends once the panel is
        // within 0.4 units of it.
        if(Mathf.Abs(panelPosition.x - goalPositionX) < 0.4f) {
            inMovement = false;

            if(! panelOpened) { // panel closed => update scripts list in dropdown menu
                filesListerScript.UpdateScriptsList();
            }
        }
    }
}

}
