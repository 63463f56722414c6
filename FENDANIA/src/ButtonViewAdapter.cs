/*
 * Turns a button data item into either a tile or a standard primary button, and makes that choice
 * once in the constructor. A tile is a coloured grid with a tinted icon above a caption. Both
 * forms bind to the ButtonDataContext created here, reading Caption and IsVisible. The plain
 * button binds Command and Enabled directly, while the tile and its icon check Enabled in their
 * tap handlers before running Command. The same tile flag sets the horizontal weight that
 * ContainerAdapter uses when packing items into rows.
 */
using Syncfusion.SfImageEditor.XForms;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FENDANIA
{    
    public class ButtonViewAdapter : ViewAdapter<FENDANIA.DataModel.Button, View>
    {
        /// <summary>
        /// Set once in the constructor; it decides the view shape in CreateView, the icon tint in
        /// CreateImage and the value of HorizontalWeight.
        /// </summary>
        private bool isTileButton;

        public ButtonViewAdapter(FormPageAdapter pageAdapter, FENDANIA.DataModel.Button dataItem) : base(pageAdapter, dataItem)
        {
            // A tile is used when the owning form is the session's configured main menu or when
            // the item itself is typed as a tile button; the null-conditional lets the menu test
            // compare against null instead of throwing when there is no session configuration.
            isTileButton = (PageAdapter.Form.PFID == QISession.Configuration.SessionConfiguration?.MainMenuID || this.DataItem.Type == FENDANIA.DataModel.ContainerItem.ControlTypeEnum.IsTileButton);
        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new ButtonDataContext(this.PageAdapter, this.DataItem);
        }

        /// <summary>
        /// Builds the 40 by 40 icon for tiles, tinted white to stand out on the tile's bound
        /// FunctionColor background and theme blue otherwise; visibility follows ImageSource
        /// through NullToBoolConverter.
        /// </summary>
        private CorePCL.TintImage CreateImage()
        {
            var image = new CorePCL.TintImage()
            {
                TintColor = this.isTileButton ? Color.White : Theme.Blue,
                WidthRequest = 40,
                HeightRequest = 40,
                Aspect = Aspect.AspectFit,
            };
            image.SetBinding(Image.SourceProperty, new Binding("ImageSource"));
            image.SetBinding(Image.IsVisibleProperty,
                new Binding("ImageSource", BindingMode.OneWay, new CorePCL.NullToBoolConverter(true))
            );

            // The icon needs its own tap recognizer so that taps on it run the command like taps
            // on the tile; DataContext is read at tap time, so the cast relies on
            // CreateBindingContext having returned a ButtonDataContext.
            image.GestureRecognizers.Add(
                new TapGestureRecognizer((v, o) =>
                {
                    if (((ButtonDataContext)this.DataContext).Enabled)
                    {
                        ((ButtonDataContext)this.DataContext).Command.Execute(null);
                    }
                })
            );
            return image;
        }


        protected override View CreateView()
        {
            if (this.isTileButton)

            {
                // Fixed tile height of 80 on every platform, with 10 of padding around icon and
                // caption.
                var layout = new Grid()
                {
                    Padding = new Thickness(10),
                    HeightRequest = Device.OnPlatform(80, 80, 80)
                };
                layout.SetBinding(VisualElement.BackgroundColorProperty, "FunctionColor");

                // The auto row holds the icon at its own height, and the star row gives the
                // caption all remaining height.
                layout.RowDefinitions = new RowDefinitionCollection 
                { 
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }, 
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } 
                };

                layout.ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    }
                };

                layout.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");

                var image = this.CreateImage();

                    image.Aspect = Aspect.AspectFit;

                image.VerticalOptions = LayoutOptions.Center;                
                layout.Children.Add(image, 0, 0);

                var tileLabel = CorePCL.FormFactory.CreateLabel(
                    style: CorePCL.FormFactory.LabelStyle.TileButton
                );
                tileLabel.SetBinding(Label.TextProperty, new Binding("Caption"));
                tileLabel.HorizontalTextAlignment = TextAlignment.Center;
                tileLabel.VerticalTextAlignment = TextAlignment.Center;
                layout.Children.Add(tileLabel, 0, 1);
                
                // The grid has no Command or IsEnabled binding, so Enabled is checked here before
                // executing, and the disabled look comes from the bound Opacity.
                layout.GestureRecognizers.Add(
                    new TapGestureRecognizer(async (v, o) =>
                    {
                        if (((ButtonDataContext)this.DataContext).Enabled)
                        {
                            ((ButtonDataContext)this.DataContext).Command.Execute(null);
                        }
                    })
                );
                layout.SetBinding(VisualElement.OpacityProperty, new Binding("Opacity"));
                return layout;
            }
            else
            {
                var button = this.CreateButton();                
                button.HorizontalOptions = LayoutOptions.FillAndExpand;

                return button;
            }
        }

        /// <summary>
        /// The factory receives the bindings as a dictionary, so command, text, enabled state and
        /// visibility all follow the data context.
        /// </summary>
        private Button CreateButton()
        {
            var button = CorePCL.FormFactory.CreateButton(bindings: new Dictionary<BindableProperty, BindingBase>
            {
                { Button.CommandProperty, new Binding("Command") },
                { Button.TextProperty, new Binding("Caption") },
                { Button.IsEnabledProperty, new Binding("Enabled") },
                { Button.IsVisibleProperty, new Binding("IsVisible") },
            }, style: CorePCL.FormFactory.ButtonStyle.Primary);
            button.HorizontalOptions = LayoutOptions.FillAndExpand;
            return button;
        }

        /// <summary>
        /// Not scrollable, so ContainerAdapter packs it into the row grid instead of giving it a
        /// star row of its own.
        /// </summary>
        public override bool IsScrollable
        {
            get { return false; }
        }

        /// <summary>
        /// Weight is measured in the units that ContainerAdapter packs per row: with the phone
        /// total of 30, three tiles of 10 share one row, while a plain button of 30 fills a row by
        /// itself.
        /// </summary>
        public override int HorizontalWeight
        {
            get
            {

                if ( isTileButton)
                {
                    return 10;
                }
                else
                {
                    return 30;
                }
            }
        }
    }    
}
