// Exemplo: uma janela com a aparência do suporte (roda sob Mono).
using System.Windows.Forms;
using Obsalin.Shared;

var badge = Theme.BuildBadge();
badge.Left = 14;
badge.Top = 120;

var form = new Form { Text = AppInfo.ProductName, BackColor = Theme.Surface, ClientSize = new System.Drawing.Size(480, 160) };
form.Controls.Add(badge);
// O último a entrar na fila fica no topo: "Técnico" acima, "Cliente" logo abaixo.
form.Controls.Add(Theme.Banner("Cliente", 40));
form.Controls.Add(Theme.Banner("Técnico", 64));
Application.Run(form);
