// Stand-in for UI Toolkit's inline style values: each holds a value once one is set, else a keyword.
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Overflow { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum LengthUnit { Pixel, Percent }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public struct Length
    {
        public float value;
        public LengthUnit unit;

        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new(value, LengthUnit.Percent);

        /// <summary>Pixels, with a percentage taken of <paramref name="whole"/>.</summary>
        internal float Resolve(float whole) => unit == LengthUnit.Percent ? whole * value / 100f : value;
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleKeyword keyword;
        internal bool isSet;

        public StyleEnum(T value) { this.value = value; keyword = StyleKeyword.Undefined; isSet = true; }
        /// <summary>
        /// Every keyword leaves the value unset here, so Initial acts like Null and an inherited
        /// property takes its parent's value, whereas in Unity Initial gives the property's initial
        /// value.
        /// </summary>
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; isSet = false; }

        public static implicit operator StyleEnum<T>(T value) => new(value);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new(keyword);
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        internal bool isSet;

        public StyleLength(Length value) { this.value = value; keyword = StyleKeyword.Undefined; isSet = true; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; isSet = false; }

        public static implicit operator StyleLength(float value) => new(new Length(value));
        public static implicit operator StyleLength(Length value) => new(value);
        public static implicit operator StyleLength(StyleKeyword keyword) => new(keyword);
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        internal bool isSet;

        public StyleFloat(float value) { this.value = value; keyword = StyleKeyword.Undefined; isSet = true; }
        public StyleFloat(StyleKeyword keyword) { value = default; this.keyword = keyword; isSet = false; }

        public static implicit operator StyleFloat(float value) => new(value);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new(keyword);
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        internal bool isSet;

        public StyleColor(Color value) { this.value = value; keyword = StyleKeyword.Undefined; isSet = true; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; isSet = false; }

        public static implicit operator StyleColor(Color value) => new(value);
        public static implicit operator StyleColor(StyleKeyword keyword) => new(keyword);
    }

    public struct Background
    {
        public Texture2D texture;
        public Sprite sprite;
        public RenderTexture renderTexture;
        public VectorImage vectorImage;

        public static Background FromTexture2D(Texture2D texture) => new() { texture = texture };
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;
        internal bool isSet;

        public StyleBackground(Background value) { this.value = value; keyword = StyleKeyword.Undefined; isSet = true; }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; isSet = false; }

        public static implicit operator StyleBackground(Background value) => new(value);
        public static implicit operator StyleBackground(Texture2D value) => new(Background.FromTexture2D(value));
        public static implicit operator StyleBackground(StyleKeyword keyword) => new(keyword);
    }

    public struct FontDefinition
    {
        public Font font;
        public FontAsset fontAsset;
    }

    public sealed class VectorImage : Object
    {
    }

    /// <summary>The style set on the element itself.</summary>
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleLength minWidth { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
    }

    /// <summary>
    /// A property never set reads back as the default struct, with keyword Undefined and isSet
    /// false, unlike Unity, where an unset inline property reads back with StyleKeyword.Null.
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
    }

    /// <summary>The style an element is drawn with: its own values, inherited text values, else the defaults.</summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        float width { get; }
        float fontSize { get; }
        float borderTopLeftRadius { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        FontStyle unityFontStyleAndWeight { get; }
        FontDefinition unityFontDefinition { get; }
    }

    /// <summary>
    /// Only the inline style set in code is read, so stylesheets and classes never change a
    /// resolved value here, as they do in Unity. Each value is also computed on every read, while
    /// Unity updates resolved values only after its style and layout passes.
    /// </summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _element;

        public ResolvedStyle(VisualElement element)
        {
            _element = element;
        }

        private IStyle Own => _element.style;
        private IResolvedStyle Parent => _element.parent?.resolvedStyle;

        public DisplayStyle display => Own.display.isSet ? Own.display.value : DisplayStyle.Flex;
        public Visibility visibility => Own.visibility.isSet ? Own.visibility.value : Parent?.visibility ?? Visibility.Visible;
        public float opacity => Own.opacity.isSet ? Own.opacity.value : 1f;
        public float width => _element.layout.width;
        /// <summary>
        /// Only the number is taken and the unit is ignored, so Length.Percent(150) resolves to 150
        /// pixels.
        /// </summary>
        public float fontSize => Own.fontSize.isSet ? Own.fontSize.value.value : Parent?.fontSize ?? 14f;
        public float borderTopLeftRadius => Own.borderTopLeftRadius.isSet ? Own.borderTopLeftRadius.value.value : 0f;
        public Color color => Own.color.isSet ? Own.color.value : Parent?.color ?? Color.black;
        public Color backgroundColor => Own.backgroundColor.isSet ? Own.backgroundColor.value : Color.clear;
        public Background backgroundImage => Own.backgroundImage.isSet ? Own.backgroundImage.value : default;
        public FontStyle unityFontStyleAndWeight => Own.unityFontStyleAndWeight.isSet ? Own.unityFontStyleAndWeight.value : Parent?.unityFontStyleAndWeight ?? FontStyle.Normal;
        /// <summary>
        /// This is always empty here, whereas Unity gives the font definition the element is drawn
        /// with.
        /// </summary>
        public FontDefinition unityFontDefinition => default;
    }
}
