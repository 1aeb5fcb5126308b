// V7Sample: the two stored report layouts the sample puts in AREPORT, written for this sample in
// the two shapes the move's V7Layout reads: the C# code a report designer saves, and the older
// SOAP XML.
using System;

namespace V7Sample
{
    static class Layouts
    {
        internal const string Code = @"/// <XRTypeInfo>
///   <AssemblyFullName>DevExpress.XtraReports.v19.2, Version=19.2.9.0, Culture=neutral</AssemblyFullName>
///   <TypeName>DevExpress.XtraReports.UI.XtraReport</TypeName>
/// </XRTypeInfo>
namespace XtraReportSerialization {

    public class PartPriceList : DevExpress.XtraReports.UI.XtraReport {
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.ReportHeaderBand ReportHeader;
        private DevExpress.XtraReports.UI.GroupHeaderBand GroupHeader1;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.ReportFooterBand ReportFooter;
        private DevExpress.XtraReports.UI.PageFooterBand PageFooter;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.XRLabel lblTitle;
        private DevExpress.XtraReports.UI.XRLabel lblHeadNumber;
        private DevExpress.XtraReports.UI.XRLabel lblHeadName;
        private DevExpress.XtraReports.UI.XRLabel lblHeadRetail;
        private DevExpress.XtraReports.UI.XRLabel lblPartNumber;
        private DevExpress.XtraReports.UI.XRLabel lblName;
        private DevExpress.XtraReports.UI.XRLabel lblRetail;
        private DevExpress.XtraReports.UI.XRLabel lblTotalRetail;
        private DevExpress.XtraReports.UI.XRPageInfo pageInfo1;

        public PartPriceList() {
            this.InitializeComponent();
        }

        private void InitializeComponent() {
            DevExpress.XtraReports.UI.XRSummary xrSummary1 = new DevExpress.XtraReports.UI.XRSummary();
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.ReportHeader = new DevExpress.XtraReports.UI.ReportHeaderBand();
            this.GroupHeader1 = new DevExpress.XtraReports.UI.GroupHeaderBand();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.ReportFooter = new DevExpress.XtraReports.UI.ReportFooterBand();
            this.PageFooter = new DevExpress.XtraReports.UI.PageFooterBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.lblTitle = new DevExpress.XtraReports.UI.XRLabel();
            this.lblHeadNumber = new DevExpress.XtraReports.UI.XRLabel();
            this.lblHeadName = new DevExpress.XtraReports.UI.XRLabel();
            this.lblHeadRetail = new DevExpress.XtraReports.UI.XRLabel();
            this.lblPartNumber = new DevExpress.XtraReports.UI.XRLabel();
            this.lblName = new DevExpress.XtraReports.UI.XRLabel();
            this.lblRetail = new DevExpress.XtraReports.UI.XRLabel();
            this.lblTotalRetail = new DevExpress.XtraReports.UI.XRLabel();
            this.pageInfo1 = new DevExpress.XtraReports.UI.XRPageInfo();
            //
            // ReportHeader
            //
            this.ReportHeader.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                        this.lblTitle});
            this.ReportHeader.HeightF = 40F;
            this.ReportHeader.Name = ""ReportHeader"";
            this.lblTitle.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.lblTitle.SizeF = new System.Drawing.SizeF(650F, 30F);
            this.lblTitle.Text = ""Part price list"";
            //
            // GroupHeader1: the column headings
            //
            this.GroupHeader1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                        this.lblHeadNumber,
                        this.lblHeadName,
                        this.lblHeadRetail});
            this.GroupHeader1.HeightF = 25F;
            this.GroupHeader1.Name = ""GroupHeader1"";
            this.lblHeadNumber.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.lblHeadNumber.SizeF = new System.Drawing.SizeF(150F, 23F);
            this.lblHeadNumber.Text = ""Part number"";
            this.lblHeadName.LocationFloat = new DevExpress.Utils.PointFloat(150F, 0F);
            this.lblHeadName.SizeF = new System.Drawing.SizeF(350F, 23F);
            this.lblHeadName.Text = ""Name"";
            this.lblHeadRetail.LocationFloat = new DevExpress.Utils.PointFloat(500F, 0F);
            this.lblHeadRetail.SizeF = new System.Drawing.SizeF(150F, 23F);
            this.lblHeadRetail.Text = ""Retail"";
            //
            // Detail
            //
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                        this.lblPartNumber,
                        this.lblName,
                        this.lblRetail});
            this.Detail.HeightF = 23F;
            this.Detail.Name = ""Detail"";
            this.lblPartNumber.DataBindings.Add(new DevExpress.XtraReports.UI.XRBinding(""Text"", null, ""Parts.PartNumber""));
            this.lblPartNumber.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.lblPartNumber.SizeF = new System.Drawing.SizeF(150F, 23F);
            this.lblName.DataBindings.Add(new DevExpress.XtraReports.UI.XRBinding(""Text"", null, ""Parts.Name""));
            this.lblName.LocationFloat = new DevExpress.Utils.PointFloat(150F, 0F);
            this.lblName.SizeF = new System.Drawing.SizeF(350F, 23F);
            this.lblRetail.DataBindings.Add(new DevExpress.XtraReports.UI.XRBinding(""Text"", null, ""Parts.Retail"", ""{0:$0.00}""));
            this.lblRetail.LocationFloat = new DevExpress.Utils.PointFloat(500F, 0F);
            this.lblRetail.SizeF = new System.Drawing.SizeF(150F, 23F);
            this.lblRetail.Scripts.OnBeforePrint = ""lblRetail_BeforePrint"";
            //
            // ReportFooter: the total
            //
            this.ReportFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                        this.lblTotalRetail});
            this.ReportFooter.HeightF = 30F;
            this.ReportFooter.Name = ""ReportFooter"";
            this.lblTotalRetail.DataBindings.Add(new DevExpress.XtraReports.UI.XRBinding(""Text"", null, ""Parts.Retail""));
            this.lblTotalRetail.LocationFloat = new DevExpress.Utils.PointFloat(500F, 5F);
            this.lblTotalRetail.SizeF = new System.Drawing.SizeF(150F, 23F);
            xrSummary1.Func = DevExpress.XtraReports.UI.SummaryFunc.Sum;
            xrSummary1.Running = DevExpress.XtraReports.UI.SummaryRunning.Report;
            xrSummary1.FormatString = ""{0:$0.00}"";
            this.lblTotalRetail.Summary = xrSummary1;
            //
            // PageFooter
            //
            this.PageFooter.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                        this.pageInfo1});
            this.PageFooter.HeightF = 25F;
            this.PageFooter.Name = ""PageFooter"";
            this.pageInfo1.LocationFloat = new DevExpress.Utils.PointFloat(500F, 0F);
            this.pageInfo1.SizeF = new System.Drawing.SizeF(150F, 23F);
            this.pageInfo1.PageInfo = DevExpress.XtraPrinting.PageInfo.NumberOfTotal;
            this.pageInfo1.Format = ""Page {0} of {1}"";
            //
            // PartPriceList
            //
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
                        this.TopMargin,
                        this.ReportHeader,
                        this.GroupHeader1,
                        this.Detail,
                        this.ReportFooter,
                        this.PageFooter,
                        this.BottomMargin});
            this.DataMember = ""Parts"";
            this.Margins = new System.Drawing.Printing.Margins(100, 100, 60, 60);
            this.PageHeight = 1100;
            this.PageWidth = 850;
            this.PaperKind = System.Drawing.Printing.PaperKind.Letter;
            this.ReportUnit = DevExpress.XtraReports.UI.ReportUnit.HundredthsOfAnInch;
            this.ScriptsSource = ""private void lblRetail_BeforePrint(object sender, System.Drawing.Printing.PrintEventArgs e) {\r\n    if (Convert.ToDecimal(GetCurrentColumnValue(\""Retail\"")) == 0)\r\n        ((DevExpress.XtraReports.UI.XRLabel)sender).Text = \""ask\"";\r\n}\r\n"";
        }
    }
}
";

        // png: the picture stored in the layout (its logo)
        internal static string Soap(byte[] png)
        {
            return @"<SOAP-ENV:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
 xmlns:SOAP-ENC=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/""
 xmlns:a1=""http://schemas.microsoft.com/clr/nsassem/DevExpress.XtraReports.Serialization/AssemblyName=DevExpress.XtraReports%2C%20Version%3D1.9.5.0%2C%20Culture%3Dneutral""
 SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/"">
<SOAP-ENV:Body>
<a1:ReportStorage id=""ref-1"">
<Name id=""ref-2"">LoanItemsByRegion</Name>
<DataMember id=""ref-3"">LoanItems</DataMember>
<Landscape>true</Landscape>
<PaperKind>Letter</PaperKind>
<PageSize><width>850</width><height>1100</height></PageSize>
<Margins><x>50</x><y>40</y><width>50</width><height>40</height></Margins>
<ReportUnit>HundredthsOfAnInch</ReportUnit>
<ScriptLanguage>CSharp</ScriptLanguage>
<Band1 href=""#ref-4""/>
<Band2 href=""#ref-5""/>
<Band3 href=""#ref-6""/>
</a1:ReportStorage>
<a1:BandStorage id=""ref-4"">
<Name>PageHeader</Name>
<Type_X_TypeName>DevExpress.XtraReports.UI.PageHeaderBand</Type_X_TypeName>
<Bounds><x>0</x><y>0</y><width>1000</width><height>60</height></Bounds>
<Item1 href=""#ref-10""/>
<Item2 href=""#ref-11""/>
</a1:BandStorage>
<a1:BandStorage id=""ref-5"">
<Name>Detail</Name>
<Type_X_TypeName>DevExpress.XtraReports.UI.DetailBand</Type_X_TypeName>
<Bounds><x>0</x><y>0</y><width>1000</width><height>25</height></Bounds>
<Item1 href=""#ref-12""/>
<Item2 href=""#ref-13""/>
<Item3 href=""#ref-14""/>
</a1:BandStorage>
<a1:BandStorage id=""ref-6"">
<Name>ReportFooter</Name>
<Type_X_TypeName>DevExpress.XtraReports.UI.ReportFooterBand</Type_X_TypeName>
<Bounds><x>0</x><y>0</y><width>1000</width><height>30</height></Bounds>
<Item1 href=""#ref-15""/>
</a1:BandStorage>
<a1:ControlStorage id=""ref-10"">
<Name>picLogo</Name>
<Type_X_TypeName>DevExpress.XtraReports.UI.XRPictureBox</Type_X_TypeName>
<Bounds><x>0</x><y>0</y><width>100</width><height>50</height></Bounds>
<Image href=""#ref-20""/>
</a1:ControlStorage>
<a1:ControlStorage id=""ref-11"">
<Name>lblTitle</Name>
<Type_X_TypeName>DevExpress.XtraReports.UI.XRLabel</Type_X_TypeName>
<Bounds><x>120</x><y>10</y><width>500</width><height>30</height></Bounds>
<Text>Loan items by region</Text>
</a1:ControlStorage>
<a1:ControlStorage id=""ref-12"">
<Name>lblName</Name>
<Type_X_TypeName>DevExpress.XtraReports.UI.XRLabel</Type_X_TypeName>
<Bounds><x>0</x><y>0</y><width>300</width><height>25</height></Bounds>
<BindingItem0_X_PropertyName>Text</BindingItem0_X_PropertyName>
<BindingItem0_X_DataMember>LoanItems.Name</BindingItem0_X_DataMember>
</a1:ControlStorage>
<a1:ControlStorage id=""ref-13"">
<Name>lblSerial</Name>
<Type_X_TypeName>DevExpress.XtraReports.UI.XRLabel</Type_X_TypeName>
<Bounds><x>300</x><y>0</y><width>300</width><height>25</height></Bounds>
<BindingItem0_X_PropertyName>Text</BindingItem0_X_PropertyName>
<BindingItem0_X_DataMember>LoanItems.Serial</BindingItem0_X_DataMember>
</a1:ControlStorage>
<a1:ControlStorage id=""ref-14"">
<Name>lblRateDay</Name>
<Type_X_TypeName>DevExpress.XtraReports.UI.XRLabel</Type_X_TypeName>
<Bounds><x>600</x><y>0</y><width>150</width><height>25</height></Bounds>
<BindingItem0_X_PropertyName>Text</BindingItem0_X_PropertyName>
<BindingItem0_X_DataMember>LoanItems.RateDay</BindingItem0_X_DataMember>
<BindingItem0_X_FormatString>{0:c}</BindingItem0_X_FormatString>
<EventsScript_X_OnBeforePrint>if (GetCurrentColumnValue(""RateDay"") == null) lblRateDay.Text = ""-"";</EventsScript_X_OnBeforePrint>
</a1:ControlStorage>
<a1:ControlStorage id=""ref-15"">
<Name>lblCount</Name>
<Type_X_TypeName>DevExpress.XtraReports.UI.XRLabel</Type_X_TypeName>
<Bounds><x>0</x><y>5</y><width>300</width><height>25</height></Bounds>
<BindingItem0_X_PropertyName>Text</BindingItem0_X_PropertyName>
<BindingItem0_X_DataMember>LoanItems.Name</BindingItem0_X_DataMember>
<Summary_X_Func>Count</Summary_X_Func>
<Summary_X_Running>Report</Summary_X_Running>
<Summary_X_FormatString>{0} loan items</Summary_X_FormatString>
</a1:ControlStorage>
<SOAP-ENC:Array id=""ref-20"" xsi:type=""SOAP-ENC:base64"">" + Convert.ToBase64String(png) + @"</SOAP-ENC:Array>
</SOAP-ENV:Body>
</SOAP-ENV:Envelope>
";
        }
    }
}
