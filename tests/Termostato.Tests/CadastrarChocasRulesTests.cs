/*
 * Checks the choca form's view model without a screen: setting the start date and incubation days
 * fills the derived dates, and the egg counts fill Ferteis and the forecast, with backgrounds that
 * turn yellow when the counts disagree.
 */
using Privelor.Services;
using Privelor.ViewModels;

namespace Termostato.Tests;

/// <summary>Regras do formulário de choca: datas derivadas e contagens.</summary>
public class CadastrarChocasRulesTests
{
    /// <summary>
    /// Each test gets a fresh AppState, shared by the FirebaseService and the view model, so no
    /// form state carries over between tests.
    /// </summary>
    static CadastrarChocasViewModel NovoFormulario()
    {
        var state = new AppState();
        return new CadastrarChocasViewModel(new FirebaseService(state), state);
    }

    [Fact]
    public void DataInicialMaisDiasDaNascimentoDesligarGradeEOvoscopia()
    {
        var vm = NovoFormulario();
        vm.DataInicialDate = new DateTime(2026, 3, 1);
        // With 21 days, Nascimento lands 21 days after the start, DesligarGrade 3 days before
        // Nascimento and Ovoscopia 7 days after the start.
        vm.DiasIncubacao = "21";

        Assert.Equal("22/03/2026", vm.Nascimento);
        Assert.Equal("19/03/2026", vm.DesligarGrade);
        Assert.Equal("08/03/2026", vm.Ovoscopia);

        // Uma nova data inicial refaz as três datas com os mesmos dias.
        vm.DataInicialDate = new DateTime(2026, 4, 10);
        // 21 days from the tenth of a 30-day month crosses into the next month, so the month end
        // is checked too.
        Assert.Equal("01/05/2026", vm.Nascimento);
    }

    [Fact]
    public void FerteisEPrevistoSeguemAsContagensEFicamAmarelosQuandoDiscordam()
    {
        var vm = NovoFormulario();
        vm.TotalOvos = "15";
        vm.OvoscopiaNaoGalados = "3";
        vm.OvoscopiaEmbriaoMorto = "3";
        vm.Morreram = "1";
        vm.Nasceram = "8";

        // 15 eggs minus 3 não galados gives 12.
        Assert.Equal("12", vm.Ferteis);
        // 12 férteis minus 3 embriões mortos minus 1 morreram leaves 8 expected to hatch, and
        // Nasceram 8 matches it, hence white.
        Assert.Equal("Previsto para nascer 8", vm.Totalnasceram);
        Assert.Equal(Colors.White, vm.NasceramBackground);
        Assert.Equal(Colors.LightGray, vm.FerteisBackground);

        vm.Nasceram = "7";
        Assert.Equal(Colors.Yellow, vm.NasceramBackground);

        vm.TotalOvos = "10";
        // The expected 11 equals embrião morto plus morreram plus nasceram (3+1+7), not 10 minus
        // 3, so Ferteis and the total disagree.
        Assert.Equal("11", vm.Ferteis);
        Assert.Equal(Colors.Yellow, vm.FerteisBackground);
    }
}
