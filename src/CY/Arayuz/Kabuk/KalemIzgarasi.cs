/*
 * Builds an editable WPF grid over an in-memory DataTable holding one parent record's child rows,
 * and turns the edited rows back into records. The constructor picks the editable columns, fills
 * each row with edit text from KabukAraclari.DuzenMetni and keeps the source record in a hidden
 * column, and only then starts tracking changes. Oku commits any pending edit and returns null if
 * nothing changed. Otherwise it rebuilds every row by parsing its cells with
 * KabukAraclari.AlanCoz.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Formdaki alt satır ızgarası: alt tablonun sistem dışı alanları düzenlenir, satır eklenir, silinir.</summary>
internal sealed class KalemIzgarasi
{
    /// <summary>
    /// Holds each row's source Kayit so Oku can copy the fields the grid does not show; no grid
    /// column is made for it because AutoGenerateColumns is off.
    /// </summary>
    const string KaynakKolonu = "__kaynak";

    readonly VarlikTanimi kvt;
    readonly List<AlanTanimi> kolonlar;
    readonly DataTable tablo = new();
    bool degisti;

    /// <summary>Düzenlenebilir ızgara.</summary>
    public DataGrid Izgara { get; }

    /// <summary>Üst tablonun alt satırlarıyla ızgarayı kurar.</summary>
    public KalemIzgarasi(Uygulama app, string ust, string altTablo, List<Kayit> satirlar)
    {
        kvt = app.Varlik(altTablo);
        // Hidden, virtual, json and id fields are left out, as are fields that point back to the
        // parent table, so none of them can be edited here.
        kolonlar = kvt.Alanlar.Values
            .Where(a => !a.Gizli && !a.Sanal && a.Tur != "json" && a.Ad != "id" && a.Bag != ust && a.Ad != ust + "_id")
            .ToList();

        tablo.Columns.Add(KaynakKolonu, typeof(object));
        foreach (var a in kolonlar)
        {
            // Flag columns are bool so the check box column can bind to them; all other columns
            // hold plain text that Oku parses later.
            var kolon = tablo.Columns.Add(a.Ad, a.Tur == "bayrak" ? typeof(bool) : typeof(string));
            if (a.Tur == "bayrak") kolon.DefaultValue = false;
        }
        foreach (var k in satirlar)
        {
            var satir = tablo.NewRow();
            satir[KaynakKolonu] = k;
            foreach (var a in kolonlar)
                satir[a.Ad] = a.Tur == "bayrak" ? KabukAraclari.Dogru(k[a.Ad]) : KabukAraclari.DuzenMetni(a, k[a.Ad]);
            tablo.Rows.Add(satir);
        }
        // Change handlers are attached after the fill, so loading the rows does not set degisti.
        tablo.AcceptChanges();
        tablo.RowChanged += (_, _) => degisti = true;
        tablo.RowDeleted += (_, _) => degisti = true;

        Izgara = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = true,
            CanUserDeleteRows = true,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
            HeadersVisibility = DataGridHeadersVisibility.All,
            RowHeaderWidth = 18,
            MinHeight = 140,
            MaxHeight = 360,
            ItemsSource = tablo.DefaultView,
        };
        foreach (var a in kolonlar)
        {
            var baslik = (a.Etiket.Length > 0 ? a.Etiket : a.Ad) + (a.Zorunlu ? " *" : "");
            DataGridColumn kolon;
            if (a.Tur == "bayrak")
            {
                kolon = new DataGridCheckBoxColumn { Binding = new Binding(a.Ad) };
            }
            else if (!a.Sistem && (a.Tur == "secim" || KabukAraclari.BagSecilir(app, a)))
            {
                kolon = new DataGridComboBoxColumn
                {
                    ItemsSource = KabukAraclari.SecimOgeleri(app, a),
                    SelectedValuePath = nameof(SecimOgesi.Deger),
                    DisplayMemberPath = nameof(SecimOgesi.Etiket),
                    SelectedValueBinding = new Binding(a.Ad),
                };
            }
            else
            {
                kolon = new DataGridTextColumn { Binding = new Binding(a.Ad) };
            }
            kolon.Header = baslik;
            kolon.IsReadOnly = a.Sistem;
            kolon.MinWidth = 80;
            kolon.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            Izgara.Columns.Add(kolon);
        }
    }

    /// <summary>Satırlar; değişiklik yoksa null (saklı satırlar kalır). Çözülemeyen hücrede hata iletisi verir.</summary>
    public List<Kayit>? Oku(out string? hata)
    {
        hata = null;
        // Commits the row being edited first, so text still in an open cell reaches the table and
        // marks it changed before degisti is checked.
        Izgara.CommitEdit(DataGridEditingUnit.Row, true);
        if (!degisti) return null;
        var liste = new List<Kayit>();
        var sira = 0;
        foreach (DataRowView rv in tablo.DefaultView)
        {
            sira++;
            var kaynak = rv.Row[KaynakKolonu] as Kayit;
            // Copying the source keeps fields that are not shown; id and virtual fields are then
            // removed from the copy.
            var k = kaynak?.Kopya() ?? new Kayit();
            k.Remove("id");
            foreach (var a in kvt.Alanlar.Values)
                if (a.Sanal) k.Remove(a.Ad);
            var bos = true;
            foreach (var a in kolonlar)
            {
                if (a.Sistem) continue;
                var ham = rv.Row[a.Ad];
                if (a.Tur == "bayrak")
                {
                    // A DBNull flag cell is not true, so it is stored as 0.
                    k[a.Ad] = ham is true ? 1L : 0L;
                    continue;
                }
                var metin = ham as string;
                if (!string.IsNullOrWhiteSpace(metin)) bos = false;
                var (deger, h) = KabukAraclari.AlanCoz(a, metin);
                // Only the first error is kept, as in "3. satır, Tutar: Sayı girin."; the row
                // number counts every view row. The row is still added with that field left
                // unchanged, so callers must check hata.
                if (h is not null) hata ??= sira + ". satır, " + (a.Etiket.Length > 0 ? a.Etiket : a.Ad) + ": " + h;
                else k[a.Ad] = deger;
            }
            // New rows whose text cells are all blank are dropped, and flag cells do not count
            // toward that. Existing rows are always kept.
            if (bos && kaynak is null) continue;
            liste.Add(k);
        }
        return liste;
    }
}
