/*
 * Runs the in-game computer's save/load page and the clickable panel that every computer page
 * shares. ComputerPanel holds the items and the pointer. On each Run it turns last frame's picks
 * into selections, hit-tests the pointer if it moved, and passes the winning id to every item's
 * handler. ComputerSavePage adds its tabs when built, then on each Layout advances the save flow.
 * It rebuilds its links when the flow's Run returns true, and emits positioned words for the
 * header, battery, slots and upload progress. Its handlers act only on a fresh left press and pass
 * choices back to the flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Game.Igi1.Computer;

using FentaTec.Game.Computer;

public readonly record struct ComputerSprites( string Normal, string Hover, string Down );

public sealed class ComputerPanel
{
    private readonly List<ComputerItem> _items = [];
    private int _x;
    private int _y;
    /// <summary>
    /// Previous pointer position; Run compares it with _x/_y to decide whether the pointer moved
    /// since the last SetPointer.
    /// </summary>
    private int _oldX;
    private int _oldY;

    public IReadOnlyList<ComputerItem> Items => _items;

    /// <summary>
    /// Returns the same instance with its own type, so callers such as AddLink can hand back the
    /// concrete item.
    /// </summary>
    public T Add<T>( T item ) where T : ComputerItem
    {
        ArgumentNullException.ThrowIfNull( item );

        _items.Add( item );
        return item;
    }

    public void RemoveWhere( Predicate<ComputerItem> gone )
    {
        _items.RemoveAll( gone );
    }

    /// <summary>
    /// When more than one item is selected, the last one in list order wins.
    /// </summary>
    public ComputerItem? Selected
    {
        get { return _items.LastOrDefault( item => item.IsSelected ); }
    }

    /// <summary>
    /// Meant to be called once per frame before Run. A second call with the same position makes Run
    /// treat the pointer as still.
    /// </summary>
    public void SetPointer( int x, int y )
    {
        _oldX = _x;
        _oldY = _y;
        _x = x;
        _y = y;
    }

    public void Run()
    {
        foreach (var item in _items)
        {
            // Selection lags one frame: an item picked by Select in one Run becomes IsSelected
            // only at the start of the next Run.
            item.IsSelected = item.IsPicked || item.IsSelected;
            item.IsPicked = false;
        }

        // If the pointer is still, no hit test is done; the current selection is just re-announced
        // to the handlers.
        if (_x == _oldX && _y == _oldY)
        {
            if (Selected is { } selected) Select(selected.Id);
            return;
        }

        var any = false;

        // Iterates a copy, because handlers run inside Select may add or remove panel items, and
        // changing a List during foreach throws.
        foreach (var item in _items.ToArray())
        {
            if (!Contains(item)) continue;
            any = true;
            // Select never clears IsPicked, so when items overlap, every item under the pointer
            // stays picked and is selected next frame.
            Select(item.Id);
        }

        // With nothing under the pointer, Select(0) clears every selection except items whose Id
        // is 0, and handlers still receive id 0.
        if (!any) Select(0);
    }

    private bool Contains( ComputerItem item )
    {
        // Bounds are truncated to ints and inclusive on both ends: X=10.7, Width=20.5 gives x0=10,
        // x1=(int)31.2=31, so pointer x 31 still hits.
        int x0 = (int)item.X, y0 = (int)item.Y;
        int x1 = (int)((double)item.Width + item.X), y1 = (int)((double)item.Height + item.Y);
        return _x >= x0 && _x <= x1 && _y >= y0 && _y <= y1;
    }

    private void Select( int id )
    {
        foreach (var item in _items.ToArray())
        {
            if (item.Id == id) item.IsPicked = true;
            else item.IsSelected = false;

            // Every item's handler is called with the chosen id, not only the matching item's, so
            // each handler must check the id itself.
            item.OnEvent?.Invoke( item, id );
        }
    }
}

public sealed class ComputerSavePage : ComputerPage
{
    /// <summary>
    /// Id and relative height of the SAVE tab that AddSaveTab places. Other tabs use ids 1 to 3,
    /// which OnTab maps to screens.
    /// </summary>
    public const int TabId = 20;
    public const float TabY = 0.7416667f;

    private const int UploadId = 5;
    private const int DownloadId = 6;
    private const int CancelId = 7;
    private const int YesId = 8;
    private const int NoId = 9;
    /// <summary>
    /// Slot links use ids FirstSlotId + slot; OnItem accepts five of them, ids 10 to 14.
    /// </summary>
    private const int FirstSlotId = 10;

    private readonly ComputerSaveFlow _flow = new();
    /// <summary>
    /// Set by MakeItems in the Overwrite state and read by Layout, so the question and slash line
    /// up with the YES/NO links.
    /// </summary>
    private int _questionX;
    private int _slashX;

    public ComputerSavePage( Igi1Computer computer ) : base( computer )
    {
        var width = computer.Width;
        var height = computer.Height;

        // Tabs sit at 10% of the width; the MAP tab is left out entirely when the map is disabled,
        // so id 1 never appears.
        if (computer.MapEnabled)
            computer.AddTab( 1, width * 0.1f, height * 0.80833334f, "MAP", OnTab );

        computer.AddTab( 2, width * 0.1f, height * 0.775f, "OBJECTIVES", OnTab );
        computer.AddTab( 3, width * 0.1f, height * TabY, "LOG", OnTab );

        _flow.Saves = computer.Saves;
        _flow.Open();
    }

    public override ComputerScreenKind Kind => ComputerScreenKind.Save;
    public ComputerSaveState State => _flow.State;

    public (float X, float Y, float Width, float Height)? UploadBar { get; private set; }

    protected override void Layout()
    {
        // MakeItems runs before any drawing, so the Overwrite branch below sees _questionX and
        // _slashX computed for this layout.
        if (_flow.Run()) MakeItems();

        var width = Computer.Width;
        var height = Computer.Height;
        var left = RoundInt( width * 0.15 );
        var fonts = Computer.World.Fonts ?? ComputerTextWrap.Estimated;

        Word( left, RoundInt( height * 0.1 ), Computer.Text( "IGI HQ" ), Igi1Computer.TabFont, 2 );

        // A battery of zero or below switches to the low message and colour 0; otherwise the level
        // is shown as a percentage.
        var low = _flow.Battery <= 0;
        var battery = low
            ? Computer.Text( "BATTERY LOW" )
            : string.Create( System.Globalization.CultureInfo.InvariantCulture,
                $"{Computer.Text( "BATTERY LEVEL" )}: {RoundInt( _flow.Battery * 100d )}%" );

        // Right-aligned to 87.5% of the width: at width 640 the text starts at 560 minus its own
        // width.
        Word( RoundInt( width * 0.875 ) - fonts.StringWidth( Igi1Computer.TextFont, battery ), RoundInt( height * 0.1 ),
            battery, Igi1Computer.TextFont, low ? 0 : 1 );

        // Cleared every layout, so a bar is only reported while uploading or complete.
        UploadBar = null;

        switch (_flow.State)
        {
            case ComputerSaveState.Download:
            case ComputerSaveState.Upload:
                Word( left, RoundInt( height * 0.1875 ), Computer.Text( Subtitle ), Igi1Computer.TabFont, 2 );

                foreach (var slot in _flow.SlotLabels)
                {
                    WhenUnder( slot, fonts );
                }

                break;
            case ComputerSaveState.Overwrite:
                var chosen = _flow.SlotLabels[_flow.ChosenSlot];

                Word( left, SlotY( chosen.Slot ), SlotText( chosen ), Igi1Computer.TextFont, 1 );
                WhenUnder( chosen, fonts );
                Word( _questionX, SlotY( chosen.Slot ), Computer.Text( "OVERWRITE?" ), Igi1Computer.TextFont, 0 );
                Word( _slashX, SlotY( chosen.Slot ), "/", Igi1Computer.TextFont, 1 );
                break;
            case ComputerSaveState.Uploading:
            case ComputerSaveState.Complete:
                var progress = _flow.UploadProgress;

                // The bar starts at 15.625% of the width and grows to 65.625% at full progress. At
                // 640x480 it spans 100 to 520 px, at y 380 and 8 px tall.
                UploadBar = (width * 0.15625f, height * 0.7916667f, progress * 0.65625f * width, height * 0.016666668f);

                var value = _flow.State == ComputerSaveState.Complete
                    ? Computer.Text( "COMPLETE" )
                    : string.Create( System.Globalization.CultureInfo.InvariantCulture,
                        $"{RoundInt( progress * 100d )}%" );
                // The label row sits one line height plus 2 px above the bar.
                var progressY = RoundInt( height * 0.7916667 - fonts.LineHeight( Igi1Computer.TextFont ) - 2 );
                var uploading = Computer.Text( "UPLOADING" ) + ":";

                Word( RoundInt( width * 0.15625 ), progressY, uploading, Igi1Computer.TextFont, 1 );
                Word( RoundInt( width * 0.15625 ) + fonts.StringWidth( Igi1Computer.TextFont, uploading + " " ), progressY,
                    value, Igi1Computer.TextFont, 3 );
                break;
        }
    }

    private string Subtitle =>
        _flow.State == ComputerSaveState.Upload
            ? "UPLOAD MISSION DATA TO IGI HQ"
            : "DOWNLOAD MISSION DATA FROM IGI HQ";

    /// <summary>
    /// At height 480 this is 120 + 35 per slot: slot 0 at 120, slot 1 at 155, slot 2 at 190.
    /// </summary>
    private int SlotY( int slot ) => RoundInt( (slot * 0.0729166641831398 + 0.25) * Computer.Height );

    private string SlotText( ComputerSaveSlot slot ) =>
        slot.IsFree
            ? Computer.Text( "UNUSED" )
            : slot.Info.ToUpperInvariant();

    private void Word( int x, int y, string text, string font, int color )
    {
        Words.Add( new ComputerPageWord( text, font, x, y, color ) );
    }

    private void WhenUnder( ComputerSaveSlot slot, IComputerFonts fonts )
    {
        // Draws the slot's time text one text-font line below the slot, in the log font, and only
        // when it is not empty.
        if (slot.When.Length > 0)
            Word( RoundInt( Computer.Width * 0.15 ), SlotY( slot.Slot ) + fonts.LineHeight( Igi1Computer.TextFont ),
                slot.When, Igi1Computer.LogFont, 2 );
    }

    private void MakeItems()
    {
        var busy = _flow.State is ComputerSaveState.Uploading or ComputerSaveState.Complete;

        // Ids below UploadId (the tabs 1 to 3) survive a rebuild; anything else, including the
        // SAVE tab's id 20, is removed. While uploading or complete the panel is emptied
        // completely.
        Computer.Panel.RemoveWhere( item => busy || item.Id >= UploadId );

        var width = Computer.Width;
        var height = Computer.Height;
        var left = RoundInt( width * 0.15 );
        var fonts = Computer.World.Fonts ?? ComputerTextWrap.Estimated;

        switch (_flow.State)
        {
            case ComputerSaveState.Main:
                Computer.AddLink( DownloadId, left, height * 0.1875f,
                    Computer.Text( "DOWNLOAD MISSION DATA FROM IGI HQ" ), Igi1Computer.TabFont, OnItem );

                // The upload link is only offered when the flow allows saving; download is always
                // offered in Main.
                if (_flow.IsSaveAllowed)
                    Computer.AddLink( UploadId, left, height * 0.2625f,
                        Computer.Text( "UPLOAD MISSION DATA TO IGI HQ" ), Igi1Computer.TabFont, OnItem );

                break;
            case ComputerSaveState.Download:
            case ComputerSaveState.Upload:
                foreach (var slot in _flow.SlotLabels)
                    Computer.AddLink( FirstSlotId + slot.Slot, left, SlotY( slot.Slot ), SlotText( slot ),
                        Igi1Computer.TextFont, OnItem );

                Computer.AddLink( CancelId, left, height * 0.6145833f, Computer.Text( "CANCEL" ), Igi1Computer.TabFont,
                    OnItem );
                break;
            case ComputerSaveState.Overwrite:
                const string font = Igi1Computer.TextFont;
                var no = Computer.Text( "NO" );
                var yes = Computer.Text( "YES" );
                var space = fonts.StringWidth( font, " " );
                // Lays out right to left from 87.5% of the width: NO, then a space, "/", a space,
                // YES, a space and "OVERWRITE?".
                var noX = RoundInt( width * 0.875 ) - fonts.StringWidth( font, no );
                var slashX = _slashX = noX - space - fonts.StringWidth( font, "/" );
                var yesX = slashX - space - fonts.StringWidth( font, yes );
                _questionX = yesX - space - fonts.StringWidth( font, Computer.Text( "OVERWRITE?" ) );
                var y = SlotY( _flow.ChosenSlot );

                Computer.AddLink( YesId, yesX, y, yes, font, OnItem );
                Computer.AddLink( NoId, noX, y, no, font, OnItem );
                break;
        }
    }

    private void OnTab( ComputerItem item, int id )
    {
        // Pressed holds only buttons that went down this frame, so holding the button over a tab
        // does not repeat the switch.
        if ((Computer.Pressed & Igi1Computer.Left) == 0)
            return;

        // No item-id check here: every tab sharing this handler receives the id, but SetScreen
        // only stores it, so repeated calls store the same value.
        switch (id)
        {
            case 1:
                Computer.SetScreen( ComputerScreenKind.Map );
                break;
            case 2:
                Computer.SetScreen( ComputerScreenKind.Objectives );
                break;
            case 3:
                Computer.SetScreen( ComputerScreenKind.Log );
                break;
        }
    }

    private void OnItem( ComputerItem item, int id )
    {
        // Only the item whose id was chosen acts, and only on a fresh left press, so each click
        // triggers one flow call.
        if (item.Id != id || (Computer.Pressed & Igi1Computer.Left) == 0)
            return;

        switch (id)
        {
            case UploadId: _flow.Upload(); return;
            case DownloadId: _flow.Download(); return;
            case CancelId: _flow.Cancel(); return;
            case YesId: _flow.Overwrite(); return;
            case NoId: _flow.Keep(); return;
        }

        if (id >= FirstSlotId && id < FirstSlotId + 5)
            _flow.Choose( id - FirstSlotId );
    }
}
