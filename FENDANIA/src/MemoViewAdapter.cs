/*
 * Shows a memo's text in an editable field whose text binds two-way to Text, whose read-only state
 * follows Enabled through BoolInvertConverter and whose background turns light red when
 * IsFieldValid is false. On iOS a CustomEditor is returned on its own. On other platforms a grid
 * places a standard Editor beside a copy-to-clipboard image button bound to CopyCommand. Only the
 * non-iOS path stores the editor in the field that Focus uses, and completing input in that editor
 * hands focus on through the page adapter.
 */
using System;
using System.Collections.Generic;
using CorePCL;
using FENDANIA.BindingConverter;
using FENDANIA.DataModel;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;
using Grid = Xamarin.Forms.Grid;

namespace FENDANIA
{
    public class MemoViewAdapter : ViewAdapter<Memo, View>
    {
        public MemoViewAdapter(FormPageAdapter formPage, Memo dataItem) : base(formPage, dataItem)
        {
        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new MemoDataContext(PageAdapter, DataItem);
        }

        /// <summary>
        /// Only CreateEditor sets this field, so it stays null on iOS and before CreateView runs,
        /// and Focus then returns false.
        /// </summary>
        private Editor editor;

        private Editor CreateEditor()
        {
            editor = FormFactory.CreateEditor(null, new Dictionary<BindableProperty, BindingBase>()
            {
                {
                    Editor.TextProperty,
                    new Binding("Text", BindingMode.TwoWay)
                },
                {InputView.IsReadOnlyProperty, new Binding("Enabled", BindingMode.Default, new BoolInvertConverter(true))
	            }
			});

            editor.HeightRequest = 300;
            editor.StyleId = "FormEditorStyleId";
            // When editing completes, the page adapter moves focus from this adapter to the
            // following field.
            editor.Completed += async (sender, args) =>
            {
                await PageAdapter.FocusNext(this);
            };
            editor.SetBinding(VisualElement.BackgroundColorProperty, new Binding("IsFieldValid", BindingMode.Default,
                new GenericConverter<bool, Color>((arg) => arg ? Color.Default : Theme.LightRed)));
            return editor;
        }


        protected override View CreateView()
        {
            if (Device.OS == TargetPlatform.iOS)
            {
                var cEditor = new CustomEditor()
                {
                    HeightRequest = 300
                };

                cEditor.SetBinding(CustomEditor.TextProperty, new Binding("Text", BindingMode.TwoWay));
                cEditor.SetBinding(CustomEditor.IsReadOnlyProperty, new Binding("Enabled", BindingMode.Default, new BoolInvertConverter(true)));
                cEditor.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding("IsFieldValid", BindingMode.Default, new GenericConverter<bool, Color>((arg) => arg ? Color.Default : Theme.LightRed)));

                return
                cEditor;
            }
            else
            {
                // One auto-height row with two columns: the editor's star column takes the
                // remaining width, and the button column is only as wide as its content.
                var grid = new Grid()
                {
                    RowDefinitions = new RowDefinitionCollection { new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) } },
                    ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                        new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)},
                    }
                };

                // This local shadows the field, but CreateEditor has already assigned the field,
                // so Focus still reaches this editor.
                var editor = CreateEditor();

                grid.Children.Add(editor, 0, 0);

                var buttonsLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                };
                grid.Children.Add(buttonsLayout, 1, 0);

                buttonsLayout.Children.Add(CreateCopyToClipboardButton());
                return grid;
            }
        }

        /// <summary>
        /// With noKeyboard it only sets the IsFocusedNoKeyboard attached value and reports true.
        /// Otherwise it returns the result of the editor's own Focus call. A missing or disabled
        /// editor gives false.
        /// </summary>
        public override bool Focus(bool noKeyboard)
        {
            if (editor != null && editor.IsEnabled)
            {
                if (noKeyboard)
                {
                    editor.SetValue(ViewEx.IsFocusedNoKeyboard, true);
                    return true;
                }
                else return editor.Focus();
            }

            return false;
        }

        private View CreateCopyToClipboardButton()
        {
			var clipboard = FormFactory.CreateImageButton("Images/copy.png",
				null,
				new Dictionary<BindableProperty, BindingBase>()
				{
					{
						Button.CommandProperty,
						new Binding("CopyCommand")
					}
				});

			// Start keeps the button at the top of its stack column instead of stretching beside
			// the 300-high editor.
			clipboard.VerticalOptions = LayoutOptions.Start;

			return clipboard;
        }

        public override bool IsScrollable => false;

        public override int HorizontalWeight => 60;

    }
}
