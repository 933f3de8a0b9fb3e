/*
 * Draws a full-screen crosshair from two UI Image lines placed under the scene object named
 * "Canvas", and moves it in canvas units with SetPosition. The constructor builds a stretched
 * parent holding one vertical and one horizontal line, applies yellow at width 3, and hides it. If
 * no such object exists, it logs an error and leaves every object field null, so later calls
 * change nothing on screen.
 */
using UnityEngine;
using UnityEngine.UI;

public class CursorCrosshair
{
    private readonly GameObject _crosshairParent;
    private readonly Image _verticalLine;
    private readonly Image _horizontalLine;
    private Color _color = Color.yellow;
    private float _width = 3f;

    public CursorCrosshair()
    {
        // Look for a root Canvas in the scene
        GameObject canvasRoot = GameObject.Find("Canvas");

        if (canvasRoot == null)
        {
            Debug.LogError("[CursorCrosshair] No 'Canvas' object found in scene.");
            return;
        }

        Transform rootTransform = canvasRoot.transform;

        // Create crosshair parent under Canvas
        _crosshairParent = new GameObject("CursorCrosshair", typeof(RectTransform));
        _crosshairParent.transform.SetParent(rootTransform, false);

        RectTransform parentRT = _crosshairParent.GetComponent<RectTransform>();
        parentRT.anchorMin = Vector2.zero;
        parentRT.anchorMax = Vector2.one;
        parentRT.offsetMin = Vector2.zero;
        parentRT.offsetMax = Vector2.zero;

        // Create vertical line
        GameObject verticalLine = new GameObject("VerticalLine", typeof(RectTransform));
        verticalLine.transform.SetParent(_crosshairParent.transform, false);
        _verticalLine = verticalLine.AddComponent<Image>();

        // Create horizontal line
        GameObject horizontalLine = new GameObject("HorizontalLine", typeof(RectTransform));
        horizontalLine.transform.SetParent(_crosshairParent.transform, false);
        _horizontalLine = horizontalLine.AddComponent<Image>();

        // Initial state
        SetColor(_color);
        SetWidth(_width);
        Hide();
    }

    /// <summary>
    /// x and y are offsets from the canvas's bottom-left corner in its local units. With the
    /// default centre pivot each line is centred on its offset, e.g. width 3 at x=100 covers 98.5
    /// to 101.5. Anchors are reapplied on every call.
    /// </summary>
    public void SetPosition(float x, float y)
    {
        if (_verticalLine == null || _horizontalLine == null) return;

        RectTransform vertRT = _verticalLine.rectTransform;
        RectTransform horzRT = _horizontalLine.rectTransform;

        // Ensure parent has a valid Canvas to read size from
        if (_crosshairParent.GetComponentInParent<Canvas>() == null)
        {
            Debug.LogError("[CursorCrosshair] No Canvas found in parent.");
            return;
        }

        // Vertical line: anchor to bottom, stretch vertically, sized in pixels
        vertRT.anchorMin = new Vector2(0, 0);
        vertRT.anchorMax = new Vector2(0, 1);
        vertRT.sizeDelta = new Vector2(_width, 0);
        vertRT.anchoredPosition = new Vector2(x, 0);

        // Horizontal line: anchor to left, stretch horizontally, sized in pixels
        horzRT.anchorMin = new Vector2(0, 0);
        horzRT.anchorMax = new Vector2(1, 0);
        horzRT.sizeDelta = new Vector2(0, _width);
        horzRT.anchoredPosition = new Vector2(0, y);
    }

    /// <summary>
    /// Only each line's thickness axis changes; the other axis keeps its current sizeDelta.
    /// </summary>
    public void SetWidth(float width)
    {
        _width = width;

        if (_verticalLine != null)
        {
            var rt = _verticalLine.rectTransform;
            rt.sizeDelta = new Vector2(_width, rt.sizeDelta.y);
        }

        if (_horizontalLine != null)
        {
            var rt = _horizontalLine.rectTransform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, _width);
        }
    }

    public void SetColor(Color color)
    {
        _color = color;

        if (_verticalLine != null)
            _verticalLine.color = color;

        if (_horizontalLine != null)
            _horizontalLine.color = color;
    }

    public void Show()
    {
        if (_crosshairParent != null)
            _crosshairParent.SetActive(true);
    }

    public void Hide()
    {
        if (_crosshairParent != null)
            _crosshairParent.SetActive(false);
    }
}
