/*
 * Adds a wrap panel to Body whose item width divides its width into one to three equal columns.
 * EventName falls back to the raw key when Titles has no entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native;

public sealed partial class SettingsView
{
    private static string EventName(string key)
    {
        return Titles.TryGetValue(key, out string title) ? title : key;
    }

    private WrapPanel SmsGallery()
    {
        WrapPanel gallery = new WrapPanel { Margin = new Thickness(-5, 0, -5, 0) };
        gallery.SizeChanged += (_, e) =>
        {
            // Une à trois colonnes selon la largeur disponible.
            double width = e.NewSize.Width;
            // A non-positive width, such as before layout, would otherwise set ItemWidth to zero.
            if (width <= 0) return;
            // A width of 1200 gives items of 400, a width of 800 gives 400, and a width of 500
            // gives 500.
            gallery.ItemWidth = width / (width >= 1120 ? 3 : width >= 620 ? 2 : 1);
        };
        Body.Children.Add(gallery);
        return gallery;
    }

}
