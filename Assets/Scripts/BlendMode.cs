/// <summary>
/// Blend choices for content; ContentBase sends the member's integer value to the shader.
/// </summary>
public enum BlendMode { Normal, Add, Multiply, Screen, Overlay }
