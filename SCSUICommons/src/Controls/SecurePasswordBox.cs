/*
 * Password input built on a text box that keeps the typed characters in a SecureString and lets
 * the text itself hold only mask symbols. Every text edit passes through the text coercion, which
 * replays the edit on the password using the selection recorded on each selection change and the
 * caret, then replaces the text with one symbol per character. Foreground, background and font are
 * coerced to transparent brushes and a monospaced font while the requested values are stored, and
 * OnRender draws the mask with those stored values. Setting Password from code or a binding
 * rewrites the mask to its length, and edits reach a binding only through explicit source updates.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;

namespace Intel.SCSUICommons.Controls
{
    /// <summary>
    /// WPF <see cref="TextBox"/> extension for entering <see cref="SecureString"/> password.
    /// </summary>
    public class SecurePasswordBox : TextBox
    {
        #region Private members
        /// <summary>
        /// Per-instance lock held while the password is edited and the binding source is updated.
        /// </summary>
        private object toLock = new object();
        // used not to lose text selection
        private int selectionIndex;
        private int selectionLength;
        // caching original metadata for Foreground and Background
        private Brush textForeground = (Brush)ForegroundProperty.DefaultMetadata.DefaultValue;
        private Brush background = (Brush)BackgroundProperty.DefaultMetadata.DefaultValue;
        private FontFamily textFont = (FontFamily)FontFamilyProperty.DefaultMetadata.DefaultValue;
        // preserving font family with monospaced font
        private static readonly FontFamily defaultFont = new FontFamily("Courier New");

        #endregion

        #region Dependency properties
        /// <summary>
        /// Gets or sets the SecurePasswordBox control's masked text.
        /// </summary>
        /// <value>The <see cref="SecurePasswordBox"/> control's password.</value>
        public SecureString Password
        {
            get { return (SecureString)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }
        /// <summary>
        /// Two-way by default, but the source is written only when the text coercion calls
        /// UpdateSource, because the SecureString is edited in place rather than replaced.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(SecureString), typeof(SecurePasswordBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
            {
                PropertyChangedCallback = OnPasswordChanged,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.Explicit
            });

        /// <summary>
        /// Gets or sets the SecurePasswordBox control's masked text length.
        /// </summary>
        /// <value>The <see cref="SecurePasswordBox"/> control's password length.</value>
        public int PasswordLength
        {
            get { return (int)GetValue(PasswordLengthProperty); }
            set { SetValue(PasswordLengthProperty, value); }
        }
        /// <summary>
        /// Set after each coerced edit and whenever Password is assigned, so the length can be read
        /// without touching the SecureString.
        /// </summary>
        public static readonly DependencyProperty PasswordLengthProperty = DependencyProperty.Register("PasswordLength", typeof(int), typeof(SecurePasswordBox),
            new FrameworkPropertyMetadata(0) { PropertyChangedCallback = (x, y) => { if (x != null) ((SecurePasswordBox)x).PasswordLength = (int)y.NewValue; } });

        /// <summary>
        /// Gets or sets the SecurePasswordBox symbol to use as masked text.
        /// </summary>
        /// <value>The <see cref="Char"/> symbol to use as masked text.</value>
        public char PasswordSymbol
        {
            get { return (char)GetValue(PasswordSymbolProperty); }
            set { SetValue(PasswordSymbolProperty, value); }
        }
        /// <summary>
        /// Symbol repeated to build the mask; it has no change callback, so an existing mask keeps
        /// its old symbol until the next edit or Password change.
        /// </summary>
        public static readonly DependencyProperty PasswordSymbolProperty = DependencyProperty.Register("PasswordSymbol", typeof(char), typeof(SecurePasswordBox), new PropertyMetadata('●'));

        /// <summary>
        /// Coercing Text routes every edit through the password logic; coercing the visual
        /// properties hides the base text box's own text so OnRender can draw the mask with the
        /// requested brush and font.
        /// </summary>
        static SecurePasswordBox()
        {
            // immediate update of PasswordLength
            TextProperty.OverrideMetadata(typeof(SecurePasswordBox),
                new FrameworkPropertyMetadata() { CoerceValueCallback = OnCoerceText, AffectsRender = true });
            ForegroundProperty.OverrideMetadata(typeof(SecurePasswordBox),
                new FrameworkPropertyMetadata() { DefaultValue = Brushes.Transparent, CoerceValueCallback = OnCoerceForeground, AffectsRender = true });
            BackgroundProperty.OverrideMetadata(typeof(SecurePasswordBox),
                new FrameworkPropertyMetadata() { DefaultValue = Brushes.Transparent, CoerceValueCallback = OnCoerceBackground, AffectsRender = true });
            FontFamilyProperty.OverrideMetadata(typeof(SecurePasswordBox),
                new FrameworkPropertyMetadata() { DefaultValue = defaultFont, CoerceValueCallback = OnCoerceFont, AffectsRender = true });
        }

        /// <summary>
        /// Each box starts with its own empty password; a default value would be one instance
        /// edited in place by every unbound box.
        /// </summary>
        public SecurePasswordBox()
        {
            SetCurrentValue(PasswordProperty, new SecureString());
        }

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = d as SecurePasswordBox;
            var newValue = e.NewValue as SecureString;
            if (box != null && newValue != null)
            {
                // One symbol per password character, so a three-character password shows three
                // symbols; this assignment itself passes through OnCoerceText, so the recorded
                // selection is dropped first and not replayed on the new password.
                box.selectionLength = 0;
                box.Text = new String(box.PasswordSymbol, newValue.Length);
                box.PasswordLength = newValue.Length;
            }
        }

        #endregion

        #region Event handlers
        private void OnCancelCommand(object sender, DataObjectEventArgs e)
        {
            e.CancelCommand();
        }
        #endregion

        #region Coerce methods

        private static object OnCoerceText(DependencyObject sender, object originalValue)
        {
            var box = sender as SecurePasswordBox;
            if (box == null || box.Password == null)
                return originalValue;

            // Cancels every copy started from the box, so the clipboard never receives its
            // content.
            DataObject.RemoveCopyingHandler(box, box.OnCancelCommand);
            DataObject.AddCopyingHandler(box, box.OnCancelCommand);

            string originalString = originalValue as string ?? String.Empty;
            // The length of the incoming text, which becomes PasswordLength; passwordLength is
            // the password length before the edit.
            int textLength = originalString.Length;
            int passwordLength = box.Password.Length;

            lock (box.toLock)
            {
                var bindingExpression = box.GetBindingExpression(PasswordProperty);

                // Compared before any edit, so it is true only when the incoming text is exactly
                // as long as the unedited password.
                bool updateMask = originalString.Length == box.Password.Length;

                // Characters under the selection recorded before this edit are dropped first;
                // selecting 2 symbols at index 1 of a 5-character password leaves 3.
                for (int i = 0; i < box.selectionLength; i++) //we remove all selected characters
                    if (box.Password.Length > box.selectionIndex)
                        box.Password.RemoveAt(box.selectionIndex);

                // Empty text, such as after selecting all and deleting, clears the password and
                // pushes it to the binding source.
                if (String.IsNullOrEmpty(originalString))
                    //Clear SecureString if Text is empty and return
                {
                    box.Password.Clear();
                    if (bindingExpression != null) bindingExpression.UpdateSource();

                    if (passwordLength != textLength)
                        box.PasswordLength = textLength;

                    return originalValue;
                }

                // Any surplus left after removing the selection is deleted at the current caret
                // index, or at the end when the caret is at or past it, one character at a time,
                // until the lengths match.
                while (box.Password.Length > originalString.Length)
                    //SecureString is longer than Text, so we remove chars at caret's position
                    if (box.Password.Length > box.CaretIndex)
                        box.Password.RemoveAt(box.CaretIndex);
                    else
                        box.Password.RemoveAt(box.Password.Length - 1);

                //SecureString is shorter than Text, so we insert chars
                int insertLength = originalString.Length - box.Password.Length;
                // Text positions from the recorded selection start onward hold the real typed
                // characters; with password "ab", caret at 2 and 'c' typed, the text has length 3
                // and originalString[2], 'c', is inserted at index 2.
                for (int i = 0; i < insertLength; i++)
                    if (box.Password.Length >= box.selectionIndex + i)
                        box.Password.InsertAt(box.selectionIndex + i, originalString[box.selectionIndex + i]);

                // Raises the change callback registered for Text directly, with a null old value
                // and the mask as the new value.
                if (updateMask)
                    TextProperty.GetMetadata(box).PropertyChangedCallback(box, new DependencyPropertyChangedEventArgs(TextProperty, null, new String(box.PasswordSymbol, originalString.Length)));

                // The password instance was changed in place, so the explicit binding must be told
                // to push it to its source.
                if (bindingExpression != null)
                    bindingExpression.UpdateSource();
            }

            // An edit that emptied the password yields empty text with the caret at the start.
            if (box.Password.Length == 0)
            {
                box.CaretIndex = 0;
                return String.Empty;
            }

            if (passwordLength != textLength)
                box.PasswordLength = textLength;

            // Only symbols ever reach the Text property: one per character of the incoming text.
            return new String(box.PasswordSymbol, originalString.Length);
        }

        /// <summary>
        /// Stores the requested brush for OnRender and keeps the actual foreground transparent; a
        /// null or non-brush value passes through unchanged.
        /// </summary>
        private static object OnCoerceForeground(DependencyObject sender, object originalValue)
        {
            var box = sender as SecurePasswordBox;
            var originalForeground = originalValue as Brush;

            if (box == null || originalForeground == null)
                return originalValue;

            // we make current text transparent and use our own rendering instead
            box.textForeground = originalForeground;
            return Brushes.Transparent;
        }

        private static object OnCoerceBackground(DependencyObject sender, object originalValue)
        {
            var box = sender as SecurePasswordBox;
            var originalBackground = originalValue as Brush;

            if (box == null || originalBackground == null)
                return originalValue;

            // we make current background transparent and use our own rendering instead
            box.background = originalBackground;
            return Brushes.Transparent;
        }

        /// <summary>
        /// The requested font is kept for OnRender while the box itself lays out its text in
        /// Courier New, so every symbol has the same width.
        /// </summary>
        private static object OnCoerceFont(DependencyObject sender, object originalValue)
        {
            var box = sender as SecurePasswordBox;
            var textFont = originalValue as FontFamily;

            if (box == null || textFont == null)
                return originalValue;

            box.textFont = textFont;
            return defaultFont; // change font to monospaced
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Records the selection so the next text coercion knows which password characters an edit
        /// replaces.
        /// </summary>
        protected override void OnSelectionChanged(System.Windows.RoutedEventArgs e)
        {
            base.OnSelectionChanged(e);
            selectionIndex = SelectionStart;
            selectionLength = SelectionLength;
        }

        protected override void OnRender(DrawingContext drawingContext)
        { 
            base.OnRender(drawingContext);
            
            var monospaceTypeface = new Typeface(defaultFont, FontStyle, FontWeight, FontStretch);
            var typeface = new Typeface(textFont, FontStyle, FontWeight, FontStretch);
            var formattedText = new FormattedText(Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection, typeface, FontSize, textForeground);
            // Same text laid out in the monospaced font, used as the width reference; if the
            // requested font renders 40 units wide against 50 here, the font size is multiplied by
            // 1.25.
            var monospaceFormattedText = new FormattedText(Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection, monospaceTypeface, FontSize, textForeground);
            
            // force the same size of rendered text and setup text
            if (formattedText.WidthIncludingTrailingWhitespace > 0)
                formattedText.SetFontSize(FontSize * monospaceFormattedText.WidthIncludingTrailingWhitespace / formattedText.WidthIncludingTrailingWhitespace);

            // Baseline offset between the two layouts, added to the vertical position so the drawn
            // text lines up with the laid-out text.
            double verticalDifference = (monospaceFormattedText.Baseline - formattedText.Baseline);
            // render background
            drawingContext.DrawRectangle(background, null, new Rect(this.RenderSize));
            // setup text position
            var textRenderPoint = new Point(Padding.Left + BorderThickness.Left + 2, Padding.Top + BorderThickness.Top + verticalDifference);
            // Clips the drawn text to the control's bounds so long masks stay inside it; Pop
            // removes the clip afterwards.
            drawingContext.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(RenderSize)));
            // render text
            drawingContext.DrawText(formattedText, textRenderPoint);
            drawingContext.Pop();
        }
        #endregion
    }
}
