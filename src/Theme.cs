using System.Drawing;
using System.Windows.Forms;

namespace Obsalin.Shared;

/// <summary>
/// Visual do suporte: paleta e componentes comuns às janelas.
/// </summary>
public static class Theme
{
    // Barras, status, botão principal.
    public static readonly Color Primary = Color.FromArgb(19, 78, 74);
    // Destaque, botão de ação principal (Iniciar).
    public static readonly Color Accent = Color.FromArgb(242, 166, 59);
    /// <summary>
    /// Background of the windows and panels.
    /// </summary>
    public static readonly Color Surface = Color.FromArgb(246, 244, 239);
    public static readonly Color Text = Color.FromArgb(31, 35, 36);
    /// <summary>
    /// Secondary text; also the build badge color on official builds.
    /// </summary>
    public static readonly Color Muted = Color.FromArgb(94, 102, 104);
    /// <summary>
    /// Errors; also marks test builds in BuildBadge.
    /// </summary>
    public static readonly Color Danger = Color.FromArgb(180, 43, 43);
    public static readonly Color Ok = Color.FromArgb(30, 122, 76);

    /// <summary>
    /// Fonte da interface (Segoe UI); centralizada aqui para padronizar tamanho.
    /// </summary>
    public static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        => new Font("Segoe UI", size, style);

    /// <summary>
    /// Barra de marca no topo das janelas. Acima de 50 px de altura mostra o
    /// nome em destaque com a legenda embaixo; abaixo disso, tudo numa linha.
    /// </summary>
    public static Panel Banner(string subtitle, int height)
    {
        // Height decides the layout: over 50 px gives two lines, otherwise one.
        var bar = new Panel { Dock = DockStyle.Top, Height = height, BackColor = Primary };

        const int badgeSize = 22;
        // Exactly 50 px still uses the single-line layout.
        bool big = height > 50;
        // 14 px left margin, 22 px badge and 8 px gap: the text starts at 44 px.
        int logoReserved = 14 + badgeSize + 8; // espaço reservado pelo emblema à esquerda
        var badge = new Panel
        {
            Left = 14,
            Top = (height - badgeSize) / 2,
            Width = badgeSize,
            Height = badgeSize,
            BackColor = Accent
        };

        // A new Font is made for every label; the labels keep them, so nothing here disposes them.
        var title = new Label
        {
            Text = AppInfo.ProductName,
            ForeColor = Color.White,
            Font = UiFont(big ? 15 : 12, FontStyle.Bold),
            AutoSize = true,
            Left = logoReserved,
            Top = big ? 10 : (height - 22) / 2,
            BackColor = Color.Transparent
        };

        bar.Controls.Add(badge);
        bar.Controls.Add(title);
        // Added after the title so the inline label can measure where the title ends.
        if (big)
            bar.Controls.Add(new Label
            {
                Text = subtitle,
                ForeColor = Color.FromArgb(215, 230, 227),
                Font = UiFont(9f),
                AutoSize = true,
                Left = logoReserved + 2,
                Top = 38,
                BackColor = Color.Transparent
            });
        else
            bar.Controls.Add(new Label
            {
                Text = "· " + subtitle,
                ForeColor = Color.FromArgb(215, 230, 227),
                Font = UiFont(10f),
                AutoSize = true,
                // Colado no fim do nome.
                Left = title.Left + TextRenderer.MeasureText(title.Text, title.Font).Width + 2,
                Top = (height - 20) / 2,
                BackColor = Color.Transparent
            });

        // The caller docks it and owns its lifetime.
        return bar;
    }

    /// <summary>
    /// Crachá de versão/build — permite confirmar, de relance, se aquele
    /// programa aberto é uma versão oficial ou uma de teste (ver
    /// AppInfo.IsTestBuild): vermelho quando é de teste, cinza discreto quando não.
    /// </summary>
    public static Label BuildBadge()
        => new Label
        {
            Text = AppInfo.BuildLabel,
            AutoSize = true,
            Font = UiFont(8f),
            ForeColor = AppInfo.IsTestBuild ? Danger : Muted
        };
}
