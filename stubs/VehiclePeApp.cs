// Stand-in for VehiclePe Desktop (Vehicle_Pe.exe), the product's main program, which is not in this
// repository: it opens one window and does nothing else.
using System.Windows.Forms;

static class VehiclePeApp {
    static void Main() {
        Application.Run(new Form { Text = "VehiclePe (stand-in)" });
    }
}
