/*
 * Help window that jumps to the section matching the topic picked in the list: each list item's
 * name selects one section panel, and the scroll viewer moves so that panel's top lines up with
 * the top of the view.
 */
using System.Windows.Controls;
using System.Windows;
namespace Rs232Tester;
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }
    private void LstTopics_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire during InitializeComponent, before later named elements such
        // as the scroll viewer are assigned.
        if (LstTopics.SelectedItem is ListBoxItem selectedItem &&
            HelpScrollViewer != null)
        {
            StackPanel? targetSection = selectedItem.Name switch
            {
                "Topic1" => SecTopic1,
                "Topic2" => SecTopic2,
                "Topic3" => SecTopic3,
                "Topic4" => SecTopic4,
                "Topic5" => SecTopic5,
                "Topic6" => SecTopic6,
                _ => null
            };
            // An item name without a matching section leaves this null, so the selection changes
            // without scrolling.
            if (targetSection != null)
            {
                // Obtém a posição do painel alvo relativa ao painel de conteúdo
                var position = targetSection.TransformToAncestor(ContentPanel)
                    .Transform(new System.Windows.Point(0, 0));
                // Rola verticalmente para o topo do painel selecionado
                HelpScrollViewer.ScrollToVerticalOffset(position.Y);
            }
        }
    }
}
