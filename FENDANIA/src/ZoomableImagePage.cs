/*
 * Shows image bytes as an inline base64 PNG data URI in a WebView page. The viewport allows
 * scaling from 0.3 to 3 times so the user can zoom.
 */
using System;
using Xamarin.Forms;

namespace FENDANIA
{
	public class ZoomableImagePage : ContentPage
	{
		public ZoomableImagePage(string caption, byte[] imageData)
		{
			Title = caption;

			WebView webView = new WebView
			{
				Source = new HtmlWebViewSource
				{
					Html = CreateHTML(imageData)
				}
			};

			this.Content = webView;
		}

		private string CreateHTML(byte[] imageData)
		{
			var baseHtml = @"<!DOCTYPE html>
								<html lang='en-us'>
								<head>
								   <meta name='viewport' content='width=device-width, initial-scale=1.0,minimum-scale=0.3, maximum-scale=3.0 user-scalable=1'>
								    <title></title>
								 
								</head>
								<body>
								    <img src='data:image/png;base64,{0}'  />
								</body>
								</html>";

			string base64Encoded = System.Convert.ToBase64String(imageData);

			// The template holds no braces other than {0}, so formatting substitutes only the
			// base64 text.
			return String.Format(baseHtml, base64Encoded);
		}

	}
}
